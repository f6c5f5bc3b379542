/*
 * Holds one post-processing effect as a name and an ordered parameter list, and moves it to and
 * from a binary stream. The reading constructor and Save handle the same four type tags in the
 * same field order, so a saved effect reads back unchanged. The static factories build the
 * Distortion, LookupTable and Bloom effects in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utility;

namespace Assets
{
    /// <summary>
    /// One post-processing effect: its name, int32 parameter count, and per parameter its name,
    /// its type ("Float", "Float4", "Int" or "Texture") and the value.
    /// </summary>
    public class PostEffect
    {
        public class Parameter
        {
            public string name;
            public string type;
            /// <summary>
            /// The boxed value must match type: a float for Float, a float array for Float4, an int
            /// for Int and a string for Texture. Save unboxes it with a cast of exactly that type.
            /// </summary>
            public object data;

            public Parameter(string name, string type, object data)
            {
                this.name = name;
                this.type = type;
                this.data = data;
            }
        }

        public string name;
        public List<Parameter> parameters = new List<Parameter>();

        public PostEffect(string name)
        {
            this.name = name;
        }

        public PostEffect(BinaryReader br)
        {
            name = IOUtility.ReadString(br);
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string parameterName = IOUtility.ReadString(br);
                string type = IOUtility.ReadString(br);
                object data;
                // The type tag decides how many bytes follow, so an unknown tag cannot be skipped
                // and the read stops with an exception.
                switch (type)
                {
                    case "Float":
                        data = br.ReadSingle();
                        break;
                    case "Float4":
                        data = new float[] { br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle() };
                        break;
                    case "Int":
                        data = br.ReadInt32();
                        break;
                    case "Texture":
                        data = IOUtility.ReadString(br);
                        break;
                    default:
                        throw new Exception("unknown post effect parameter type " + type);
                }
                parameters.Add(new Parameter(parameterName, type, data));
            }
        }

        public void Save(BinaryWriter bw)
        {
            IOUtility.WriteString(bw, name);
            bw.Write(parameters.Count);
            foreach (var parameter in parameters)
            {
                IOUtility.WriteString(bw, parameter.name);
                IOUtility.WriteString(bw, parameter.type);
                switch (parameter.type)
                {
                    case "Float":
                        bw.Write((float)parameter.data);
                        break;
                    case "Float4":
                        // Every element is written, but reading takes exactly four floats, so only
                        // a four-element array reads back in step.
                        foreach (float f in (float[])parameter.data)
                            bw.Write(f);
                        break;
                    case "Int":
                        bw.Write((int)parameter.data);
                        break;
                    case "Texture":
                        IOUtility.WriteString(bw, (string)parameter.data);
                        break;
                }
            }
        }

        public static PostEffect Distortion()
        {
            // Has no parameters, so it is saved as the name followed by a count of 0.
            return new PostEffect("Distortion");
        }

        /// <summary>
        /// Parameter 0 is the blend factor as four floats, parameter 1 the lookup texture.
        /// </summary>
        public static PostEffect LookupTable(string textureName, float value)
        {
            PostEffect effect = new PostEffect("LookupTable");
            // Only the first of the four floats carries the value; the other three are 0.
            effect.parameters.Add(new Parameter("BlendFactor", "Float4", new float[] { value, 0, 0, 0 }));
            effect.parameters.Add(new Parameter("LookupTexture", "Texture", textureName));
            return effect;
        }

        public static PostEffect Bloom(float value)
        {
            PostEffect effect = new PostEffect("Bloom");
            // The value is a float, so it is stored boxed as float and the float cast in Save
            // succeeds.
            effect.parameters.Add(new Parameter("Intensity", "Float", value));
            return effect;
        }
    }
}
