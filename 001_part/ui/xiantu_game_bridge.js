/* Stand-in: xiantu_game_bridge.js belongs to the web front end, which this repository does not hold. */
