using System;
using Assets;
using RA3Map;

namespace RMGlib.Core.MapConstructor
{
    /// <summary>
    /// Adds the skirmish scripts that MapConfig's game mode and switches ask for, one script per
    /// switch with one action per player, filed at the top level of the first script list. The
    /// command words are those of the ScriptSpec catalogue; a switch that is off adds nothing.
    /// </summary>
    public class ScriptGenerator
    {
        public AssetContainer assetContainer;

        private static readonly string[] superWeapons = new string[] { "AlliedSuperWeapon", "AlliedSuperWeaponAdvanced", "SovietSuperWeapon", "SovietSuperWeaponAdvanced", "JapanSuperWeapon", "JapanSuperWeaponAdvanced" };
        /// <summary>
        /// Only infantry leaves the war factories, airfields and naval yards unbuildable.
        /// </summary>
        private static readonly string[] vehicleFactories = new string[] { "AlliedWarFactory", "SovietWarFactory", "JapanWarFactory", "AlliedAirfield", "SovietAirfield", "AlliedNavalYard", "SovietNavalYard", "JapanNavalYard" };
        private static readonly string[] infantryFactories = new string[] { "AlliedBarracks", "SovietBarracks", "JapanBarracks" };
        /// <summary>
        /// Oil derricks are the only income in OilDerrickOnly, which has no ore nodes.
        /// </summary>
        private static readonly string[] refineries = new string[] { "AlliedRefinery", "SovietRefinery", "JapanRefinery" };

        public void generate()
        {
            if (MapConfig.gameMode == GameMode.OilDerrickOnly)
            {
                addForEachPlayer("OilDerrickOnly", (script, player) => disableBuild(script, player, refineries));
            }
            if (MapConfig.noSuperWeapon)
            {
                addForEachPlayer("noSuperWeapon", (script, player) => disableBuild(script, player, superWeapons));
            }
            if (MapConfig.onlyInfantry)
            {
                addForEachPlayer("onlyInfantry", (script, player) => disableBuild(script, player, vehicleFactories));
            }
            if (MapConfig.onlyVehicle)
            {
                addForEachPlayer("onlyVehicle", (script, player) => disableBuild(script, player, infantryFactories));
            }
            if (MapConfig.setMoney)
            {
                addForEachPlayer("setMoney", (script, player) => script.onTrue("PLAYER_SET_MONEY", player, MapConfig.money));
            }
            if (MapConfig.unLimitedPower)
            {
                addForEachPlayer("unLimitedPower", (script, player) => script.onTrue("PLAYER_ADD_POWER", player, 1000000));
            }
            if (MapConfig.unLimitedMoney)
            {
                // Runs again every 5 seconds, so the money never runs out.
                addForEachPlayer("unLimitedMoney", (script, player) => script.onTrue("PLAYER_SET_MONEY", player, 1000000)).setRepeat().interval(5);
            }
        }

        private Script addForEachPlayer(string scriptName, Action<Script, string> addAction)
        {
            Script script = CustomScript.begin().setName(scriptName).condition("CONDITION_TRUE");
            for (int i = 1; i <= MapConfig.playerCount; i++)
            {
                addAction(script, "Player_" + i);
            }
            script.addTo(assetContainer);
            return script;
        }

        private void disableBuild(Script script, string player, string[] objectTypes)
        {
            foreach (var objectType in objectTypes)
            {
                script.onTrue("PLAYER_DISABLE_BUILD", player, objectType);
            }
        }
    }
}
