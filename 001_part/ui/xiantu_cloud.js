/* Stand-in: xiantu_cloud.js belongs to the web front end, which this repository does not hold. */
