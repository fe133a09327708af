/* Stand-in: xiantu_login.js belongs to the web front end, which this repository does not hold. */
