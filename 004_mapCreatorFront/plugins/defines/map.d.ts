// Globals of a map script run by MapBridge (see getMapApi): `map` is RMGlib.Core.CustomMap,
// `script` is RMGlib.Core.CustomScript2 and `logger` is ScriptLogUtil. The script body runs inside `function main() { ... }`.

interface Vec2D { x: number; y: number; }
interface Vec3D { x: number; y: number; z: number; }

interface CustomMap {
    setup(width: number, height: number, playerCount: number): void;
    getPlayerNum(): number;
    setHeight(x: number, y: number, value: number): void;
    getHeight(x: number, y: number): number;
    initTextures(textures: string[]): void;
    setTexture(x: number, y: number, value: number | string): void;
    mixTextures(): void;
    setPassability(x: number, y: number, passible: boolean): void;
    getPassability(x: number, y: number): boolean;
    updatePassabilityAuto(): void;
    seUnPassableAngle(angle: number): void;
    ramp(x1: number, y1: number, x2: number, y2: number, rampWidth: number): void;
    setWaterHeight(height: number): void;
    addPlayerPos(pos: Vec2D, playerNumber: number, noBase?: boolean): void;
    setPlayerPos(playerNum: number, x: number, y: number): void;
    deletePlayerPos(index: number): void;
    addOreNode(x: number, y: number, angle: number): void;
    addObject(typeName: string, owner: string, teamName: string, x: number, y: number, angle: number, objectName?: string): void;
    addWaypoint(x: number, y: number, name: string): void;
    addWaypointPath(label: string, points: Vec2D[]): void;
    addArea(name: string, points: Vec2D[]): void;
    clearObjectExcept(...names: string[]): void;
    clearWaypointExcept(...waypoints: string[]): void;
    beginTeam(ownerName: string, teamName: string): any;
    teamAdd(playerName: string, teamName: string): void;
    teamAddType(playerName: string, teamName: string, min: number, max: number, typeName: string): void;
    teamAddInitAction(playerName: string, teamName: string, scriptName: string): void;
    teamSetMicroManager(playerName: string, teamName: string, name: string): void;
    addMissionObj(name: string, content: string, desc: string, type: number, bonus: boolean): void;
    setTextureColor(textureName: string, r: number, g: number, b: number): void;
    loadTextureColorMap(path: string): void;
    setBloom(value: number): void;
    setLookupTable(textureName: string, value: number): void;
    clearAllScripts(): void;
    loadObjectList(path: string): void;
    loadObjectListStr(content: string): void;
    loadImageTerrain(path: string): void;
    loadMap(mapName: string): void;
    Vec2D(x: number, y: number): Vec2D;
    Vec3D(x: number, y: number, z: number): Vec3D;
    save(): void;
    reset(): void;
}

interface CustomScript2 {
    begin(): any;
}

interface ScriptLogUtil {
    log(...strs: string[]): void;
}

declare const map: CustomMap;
declare const script: CustomScript2;
declare const logger: ScriptLogUtil;
