/* Stand-in: legacy_parity.js belongs to the web front end, which this repository does not hold. */
