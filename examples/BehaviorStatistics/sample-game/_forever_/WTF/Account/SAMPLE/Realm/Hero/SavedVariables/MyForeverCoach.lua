MyForeverCoachDB = {
	schema = 1,
	sessions = {
		{ id = "hero-1", startedAt = 1796173200, character = { level = 24, class = "PALADIN" } },
	},
	behavior = {
		schema = 1,
		dayBasis = "UTC+08:00",
		generation = "hero-gen-1",
		days = {
			["2026-12-02"] = {
				time = { observedSeconds = 5400, combatSeconds = 2430, nonCombatSeconds = 2910, pausedSeconds = 0, unknownCombatSeconds = 60 },
				counts = { combatsEntered = 54, combatsCompleted = 53, deaths = 3, castsStarted = 175, castsSucceeded = 162, castsFailed = 9, castsInterrupted = 4, questsAccepted = 6, questsTurnedIn = 4, levelsGained = 0, xpGained = 9800 },
				quality = { xpGaps = 0, unknownMapSeconds = 0, detailDropped = 0 },
				spells = {
					[635] = { name = "圣光术", succeeded = 81, failed = 7, interrupted = 4 },
					[20271] = { name = "审判", succeeded = 54, failed = 1, interrupted = 0 },
					[19740] = { name = "力量祝福", succeeded = 27, failed = 1, interrupted = 0 },
				},
				maps = {
					[1429] = { name = "艾尔文森林", seconds = 2670, visits = 2, xpGained = 4375, deaths = 0, combatsEntered = 27 },
					[1436] = { name = "西部荒野", seconds = 1602, visits = 3, xpGained = 4200, deaths = 0, combatsEntered = 16 },
					[1433] = { name = "赤脊山", seconds = 1068, visits = 4, xpGained = 1225, deaths = 3, combatsEntered = 11 },
				},
			},
			["2026-12-04"] = {
				time = { observedSeconds = 3600, combatSeconds = 1440, nonCombatSeconds = 2100, pausedSeconds = 0, unknownCombatSeconds = 60 },
				counts = { combatsEntered = 32, combatsCompleted = 31, deaths = 2, castsStarted = 113, castsSucceeded = 96, castsFailed = 12, castsInterrupted = 5, questsAccepted = 7, questsTurnedIn = 5, levelsGained = 1, xpGained = 7200 },
				quality = { xpGaps = 0, unknownMapSeconds = 0, detailDropped = 0 },
				spells = {
					[635] = { name = "圣光术", succeeded = 48, failed = 10, interrupted = 5 },
					[20271] = { name = "审判", succeeded = 32, failed = 1, interrupted = 0 },
					[19740] = { name = "力量祝福", succeeded = 16, failed = 1, interrupted = 0 },
				},
				maps = {
					[1429] = { name = "艾尔文森林", seconds = 1770, visits = 2, xpGained = 3214, deaths = 0, combatsEntered = 16 },
					[1436] = { name = "西部荒野", seconds = 1062, visits = 3, xpGained = 3085, deaths = 0, combatsEntered = 9 },
					[1433] = { name = "赤脊山", seconds = 708, visits = 4, xpGained = 901, deaths = 2, combatsEntered = 7 },
				},
			},
			["2026-12-08"] = {
				time = { observedSeconds = 7200, combatSeconds = 3960, nonCombatSeconds = 3180, pausedSeconds = 0, unknownCombatSeconds = 60 },
				counts = { combatsEntered = 88, combatsCompleted = 87, deaths = 1, castsStarted = 285, castsSucceeded = 264, castsFailed = 15, castsInterrupted = 6, questsAccepted = 8, questsTurnedIn = 6, levelsGained = 0, xpGained = 18600 },
				quality = { xpGaps = 0, unknownMapSeconds = 0, detailDropped = 0 },
				spells = {
					[635] = { name = "圣光术", succeeded = 132, failed = 13, interrupted = 6 },
					[20271] = { name = "审判", succeeded = 88, failed = 1, interrupted = 0 },
					[19740] = { name = "力量祝福", succeeded = 44, failed = 1, interrupted = 0 },
				},
				maps = {
					[1429] = { name = "艾尔文森林", seconds = 3570, visits = 2, xpGained = 8303, deaths = 0, combatsEntered = 44 },
					[1436] = { name = "西部荒野", seconds = 2142, visits = 3, xpGained = 7971, deaths = 0, combatsEntered = 26 },
					[1433] = { name = "赤脊山", seconds = 1428, visits = 4, xpGained = 2326, deaths = 1, combatsEntered = 18 },
				},
			},
			["2026-12-10"] = {
				time = { observedSeconds = 4800, combatSeconds = 2400, nonCombatSeconds = 2340, pausedSeconds = 0, unknownCombatSeconds = 60 },
				counts = { combatsEntered = 53, combatsCompleted = 52, deaths = 4, castsStarted = 184, castsSucceeded = 159, castsFailed = 18, castsInterrupted = 7, questsAccepted = 9, questsTurnedIn = 7, levelsGained = 1, xpGained = 11800 },
				quality = { xpGaps = 0, unknownMapSeconds = 0, detailDropped = 0 },
				spells = {
					[635] = { name = "圣光术", succeeded = 79, failed = 16, interrupted = 7 },
					[20271] = { name = "审判", succeeded = 53, failed = 1, interrupted = 0 },
					[19740] = { name = "力量祝福", succeeded = 27, failed = 1, interrupted = 0 },
				},
				maps = {
					[1429] = { name = "艾尔文森林", seconds = 2370, visits = 2, xpGained = 5267, deaths = 0, combatsEntered = 26 },
					[1436] = { name = "西部荒野", seconds = 1422, visits = 3, xpGained = 5057, deaths = 0, combatsEntered = 15 },
					[1433] = { name = "赤脊山", seconds = 948, visits = 4, xpGained = 1476, deaths = 4, combatsEntered = 12 },
				},
			},
			["2026-12-11"] = {
				time = { observedSeconds = 6000, combatSeconds = 3120, nonCombatSeconds = 2820, pausedSeconds = 0, unknownCombatSeconds = 60 },
				counts = { combatsEntered = 69, combatsCompleted = 68, deaths = 0, castsStarted = 236, castsSucceeded = 207, castsFailed = 21, castsInterrupted = 8, questsAccepted = 10, questsTurnedIn = 8, levelsGained = 0, xpGained = 16100 },
				quality = { xpGaps = 0, unknownMapSeconds = 0, detailDropped = 0 },
				spells = {
					[635] = { name = "圣光术", succeeded = 103, failed = 19, interrupted = 8 },
					[20271] = { name = "审判", succeeded = 69, failed = 1, interrupted = 0 },
					[19740] = { name = "力量祝福", succeeded = 35, failed = 1, interrupted = 0 },
				},
				maps = {
					[1429] = { name = "艾尔文森林", seconds = 2970, visits = 2, xpGained = 7187, deaths = 0, combatsEntered = 34 },
					[1436] = { name = "西部荒野", seconds = 1782, visits = 3, xpGained = 6900, deaths = 0, combatsEntered = 20 },
					[1433] = { name = "赤脊山", seconds = 1188, visits = 4, xpGained = 2013, deaths = 0, combatsEntered = 15 },
				},
			},
			["2026-12-12"] = {
				time = { observedSeconds = 3000, combatSeconds = 1800, nonCombatSeconds = 1140, pausedSeconds = 0, unknownCombatSeconds = 60 },
				counts = { combatsEntered = 40, combatsCompleted = 39, deaths = 2, castsStarted = 153, castsSucceeded = 120, castsFailed = 24, castsInterrupted = 9, questsAccepted = 11, questsTurnedIn = 9, levelsGained = 1, xpGained = 8200 },
				quality = { xpGaps = 0, unknownMapSeconds = 0, detailDropped = 0 },
				spells = {
					[635] = { name = "圣光术", succeeded = 60, failed = 22, interrupted = 9 },
					[20271] = { name = "审判", succeeded = 40, failed = 1, interrupted = 0 },
					[19740] = { name = "力量祝福", succeeded = 20, failed = 1, interrupted = 0 },
				},
				maps = {
					[1429] = { name = "艾尔文森林", seconds = 1470, visits = 2, xpGained = 3660, deaths = 0, combatsEntered = 20 },
					[1436] = { name = "西部荒野", seconds = 882, visits = 3, xpGained = 3514, deaths = 0, combatsEntered = 12 },
					[1433] = { name = "赤脊山", seconds = 588, visits = 4, xpGained = 1026, deaths = 2, combatsEntered = 8 },
				},
			},
		},
	},
}
