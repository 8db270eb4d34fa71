-- The game side on the engine stand-in: luajit GameSide.lua <stubs/bgee.lua> <case>, run in a game
-- folder whose override holds the shipped M_DMCOUR.lua and DMCOUR.menu.
dofile(arg[1])

local function inbox(skip, robes)
	local file = assert(io.open("EEex_scripts/DMCour_Inbox.lua", "w"))
	file:write("DMCour_Inbox = { stamp = 777, percent = 40, skip = " .. skip .. ", robes = { " .. robes .. " } }\n")
	file:close()
end

local function check(actual, expected, what)
	if actual ~= expected then error(what .. " is " .. tostring(actual) .. ", not " .. tostring(expected), 2) end
end

local function given() return table.concat(Game.items, " ") end

local cases = {}

-- Linked on the first tick, 40 of a 100 gold gain sent home, each robe given once.
function cases.link()
	inbox(0, '"DM1R001", "DM1R002"')
	Game.Start()
	Game.Load(0)
	Game.Frame()
	Game.Gold(100)
	Game.Frame()
	check(Game.globals.DMCOUR_LINK, 777, "DMCOUR_LINK")
	check(Game.globals.DMCOUR_RUN > 0, true, "a positive DMCOUR_RUN")
	check(Game.globals.DMCOUR_SENT, 40, "DMCOUR_SENT")
	check(Game.Gold(), 60, "the party's gold")
	check(given(), "DM1R001 DM1R002", "the robes given")
	check(Game.globals.DMCOUR_ROBES, 2, "DMCOUR_ROBES")
end

function cases.no_inbox()
	Game.Start()
	Game.Load(100)
	Game.Frame()
	Game.Gold(50)
	Game.Frame()
	check(Game.globals.DMCOUR_LINK, nil, "DMCOUR_LINK")
	check(Game.Gold(), 150, "the party's gold")
end

function cases.skip()
	inbox(1, '"DM1R001", "DM1R002"')
	Game.Start()
	Game.Load(0)
	Game.Frame()
	check(given(), "DM1R002", "the robes given")
	check(Game.globals.DMCOUR_ROBES, 2, "DMCOUR_ROBES")
end

-- Ticks are about a second apart, and a later tick gives and takes nothing again.
function cases.later_tick()
	inbox(0, '"DM1R001"')
	Game.Start()
	Game.Load(0)
	Game.Frame()
	Game.Gold(100)
	Game.Frame(500)
	check(Game.Gold(), 100, "the party's gold within the second")
	Game.Frame(500)
	Game.Frame()
	Game.Frame()
	check(Game.globals.DMCOUR_SENT, 40, "DMCOUR_SENT")
	check(Game.Gold(), 60, "the party's gold")
	check(given(), "DM1R001", "the robes given")
end

function cases.spent()
	inbox(0, "")
	Game.Start()
	Game.Load(100)
	Game.Frame()
	Game.Gold(-30)
	Game.Frame()
	check(Game.globals.DMCOUR_SENT, 0, "DMCOUR_SENT after spending")
	Game.Gold(50)
	Game.Frame()
	check(Game.globals.DMCOUR_SENT, 20, "DMCOUR_SENT")
	check(Game.Gold(), 100, "the party's gold")
end

-- A save of another link is linked anew, and the gold found on loading it is no gain.
function cases.another_stamp()
	inbox(0, '"DM1R001"')
	Game.Start()
	Game.Load(0)
	Game.Frame()
	Game.Load(500, { DMCOUR_LINK = 555, DMCOUR_RUN = 3, DMCOUR_SENT = 99, DMCOUR_ROBES = 5 })
	Game.Frame()
	check(Game.globals.DMCOUR_LINK, 777, "DMCOUR_LINK")
	check(Game.globals.DMCOUR_RUN ~= 3, true, "a new DMCOUR_RUN")
	check(Game.globals.DMCOUR_SENT, 0, "DMCOUR_SENT")
	check(Game.Gold(), 500, "the party's gold")
	check(given(), "DM1R001 DM1R001", "the robes given")
	check(Game.globals.DMCOUR_ROBES, 1, "DMCOUR_ROBES")
end

assert(cases[arg[2]], "no case " .. tostring(arg[2]))()
print(arg[2] .. ": ok")
