// 路径点
// 在地图 (20, 20) 处加一个路径点 PluginWaypoint，供地图脚本使用
map.addWaypoint(20, 20, "PluginWaypoint");
logger.log("已加路径点 PluginWaypoint，玩家数 " + map.getPlayerNum());
