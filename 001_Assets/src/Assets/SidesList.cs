/*
 * Holds the map's player list, stored as a one-byte marker of 1, a player count, then each player.
 * When the marker differs, reading logs it instead of failing. A new list is filled with a fixed
 * set of default players, and AddPlayer appends a player by name unless that name is already
 * present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RMGlib.Core.Utility;
using Utility;
using System.IO;

namespace Assets
{
    public class SidesList : MajorAsset
    {
        public List<Player> players = new List<Player>();

        public SidesList() : base() {
            Default();
        }
        public SidesList(BinaryReader br) : base(br) {
            // A marker other than 1 is only logged, and parsing goes on with the next int as the
            // side count.
            if (br.ReadByte() != 1) {
                LogUtil.WriteLine("!\t Asset: SidesList expected 1");
            }
            int numberOfSides = br.ReadInt32();
            for(int i = 0; i < numberOfSides; i++) {
                players.Add(new Player(br));
            }
            CheckParsedSize(br);
        }

        protected override void SaveData(BinaryWriter bw)
        {
            bw.Write((byte)1);
            bw.Write(players.Count);
            foreach(var side in players) {
                side.Save(bw);
            }
        }
        public override void Register(AssetContainer assetContainer)
        {
            RegisterSelf(assetContainer);
            foreach(var player in players) {
                player.Register(assetContainer);
            }
        }

        /// <summary>
        /// Appends 15 players. Index 0 is built with the parameterless constructor and the rest are
        /// named. Calling this on a list that already has players appends all of them again.
        /// </summary>
        public override void Default()
        {
            players.Add(new Player());
            players.Add(new Player("Player_1"));
            players.Add(new Player("Player_2"));
            players.Add(new Player("Player_3"));
            players.Add(new Player("Player_4"));
            players.Add(new Player("Player_5"));
            players.Add(new Player("Player_6"));
            players.Add(new Player("PlyrCivilian"));
            players.Add(new Player("PlyrCreeps"));
            players.Add(new Player("PlyrNeutral"));

            players.Add(new Player("SkirmishCivilian"));
            players.Add(new Player("SkirmishRandom"));
            players.Add(new Player("SkirmishSoviet"));
            players.Add(new Player("SkirmishAllies"));
            players.Add(new Player("SkirmishJapan"));
        }

        public void AddPlayer(string name) {
            foreach(var side in players) {
                // Uses exact, case-sensitive Equals, so "player_1" and "Player_1" count as
                // different players.
                if (side.playerName.data.Equals(name)) {
                    return;
                }
            }
            this.players.Add(new Player(name));
        }
    }
}
