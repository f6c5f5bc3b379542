/*
 * Stores post-processing effects as a count followed by each effect. The setters update a matching
 * effect or append a new one. A chunk built by the default constructor starts with one Distortion
 * effect.
 */
using System.IO;
using System.Collections.Generic;
using RMGlib.Core.Utility;

namespace Assets
{
    public class PostEffectsChunk : MajorAsset
    {
        List<PostEffect> effects = new List<PostEffect>();
        public PostEffectsChunk()
        {
            Default();
        }
        public PostEffectsChunk(BinaryReader br) : base(br)
        {
            int effectCount = br.ReadInt32();
            for (int i = 0; i < effectCount; i++)
                effects.Add(new PostEffect(br));
            CheckParsedSize(br);
        }
        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write(effects.Count);
            foreach (PostEffect e in effects)
                e.Save(bw);
        }
        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
        }
        public override void Default()
        {
            effects.Add(PostEffect.Distortion());
        }
        /// <summary>
        /// A match needs the name LookupTable and a second parameter equal to textureName, so each
        /// texture gets its own effect. The first match has its first parameter replaced with the
        /// four floats {value, 0, 0, 0}.
        /// </summary>
        public void setLookupTable(string textureName, float value)
        {
            foreach (PostEffect effect in effects)
                if (effect.name.Equals("LookupTable") && (effect.parameters[1].data as string).Equals(textureName))
                {
                    effect.parameters[0].data = new float[] { value, 0, 0, 0 };
                    return;
                }
            effects.Add(PostEffect.LookupTable(textureName, value));
        }
        /// <summary>
        /// Only the first Bloom effect is changed, and a new one is appended only when none exists.
        /// </summary>
        public void setBloom(float value)
        {
            foreach (PostEffect effect in effects)
                if (effect.name.Equals("Bloom"))
                {
                    effect.parameters[0].data = value;
                    return;
                }
            effects.Add(PostEffect.Bloom(value));
        }
    }
}
