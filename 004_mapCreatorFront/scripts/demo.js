// 一张 200x200 的两人地图：中间一座小山，两边各一个出生点和矿点
map.setup(200, 200, 2);
for (var x = 80; x < 120; x++) {
    for (var y = 80; y < 120; y++) {
        map.setHeight(x, y, 230);
    }
}
map.setPlayerPos(1, 40, 100);
map.setPlayerPos(2, 160, 100);
map.addOreNode(50, 120, 0);
map.addOreNode(150, 80, 0);
map.updatePassabilityAuto();
logger.log("玩家数 " + map.getPlayerNum());
map.save();
