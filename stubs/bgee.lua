-- Stand-in for Baldur's Gate: Enhanced Edition's engine and the EEex functions that M_DMCOUR.lua
-- calls, so that the game side runs under luajit. It keeps the party's gold, the globals, the
-- party's items and the pushed menus in plain tables and carries out the actions it is handed.
-- Run it in a game folder: Game.Start() loads override/M_DMCOUR.lua as EEex does, Game.Load()
-- loads a save, Game.Frame() draws one frame.

Game = { clock = 0, globals = {}, items = {}, menus = {}, pushed = {}, engine = nil,
	loaded = {}, initialized = {}, destroyed = {} }

EngineGlobals = { g_pBaldurChitin = { m_pObjectGame = { m_nPartyGold = 0 } } }
worldScreen = { name = "world" }
e = { GetActiveEngine = function(self) return Game.engine end }

local function fire(listeners) for _, listener in ipairs(listeners) do listener() end end

function Infinity_GetClockTicks() return Game.clock end

function EEex_Menu_AddMainFileLoadedListener(listener) table.insert(Game.loaded, listener) end
-- The UI is never reloaded here.
function EEex_Menu_AddAfterMainFileReloadedListener(listener) end
function EEex_GameState_AddInitializedListener(listener) table.insert(Game.initialized, listener) end
function EEex_GameState_AddDestroyedListener(listener) table.insert(Game.destroyed, listener) end

-- A menu file's name and the Lua that its elements' "enabled" evaluates each frame.
function EEex_Menu_LoadFile(name)
	local file = assert(io.open("override/" .. name .. ".menu"))
	local text = file:read("*a")
	file:close()
	local menu = { enabled = {} }
	menu.name = text:match('name%s+"([^"]+)"')
	for lua in text:gmatch('enabled%s+"([^"]+)"') do table.insert(menu.enabled, lua) end
	Game.menus[menu.name] = menu
end

function Infinity_PushMenu(name)
	local menu = assert(Game.menus[name], "no menu " .. name)
	table.insert(Game.pushed, menu)
end

function EEex_GameState_GetGlobalInt(name) return Game.globals[name] or 0 end
function EEex_GameState_SetGlobalInt(name, value) Game.globals[name] = value end

function EEex_Sprite_GetInPortrait(portrait)
	if Game.engine and portrait == 0 then return { name = "Player1" } end
end

-- The two actions the game side hands the engine: TakePartyGold(N) and CreateItem("RESREF",0,0,0).
function EEex_Action_ExecuteResponseStringOnAIBaseInstantly(actions, sprite)
	local game = EngineGlobals.g_pBaldurChitin.m_pObjectGame
	local gold = actions:match("^TakePartyGold%((%d+)%)$")
	local item = actions:match('^CreateItem%("(%w+)",%d+,%d+,%d+%)$')
	if gold then game.m_nPartyGold = math.max(0, game.m_nPartyGold - tonumber(gold))
	elseif item then table.insert(Game.items, item)
	else error("the stand-in does not know " .. actions) end
end

-- The engine starts: EEex loads override/M_*.lua, the UI's menus load and the Lua state is ready.
function Game.Start()
	dofile("override/M_DMCOUR.lua")
	fire(Game.loaded)
	fire(Game.initialized)
end

-- A save is loaded: the last game is cleaned up, then its gold and globals are the game's.
function Game.Load(gold, globals)
	fire(Game.destroyed)
	EngineGlobals.g_pBaldurChitin.m_pObjectGame.m_nPartyGold = gold
	Game.globals = globals or {}
	Game.engine = worldScreen
end

function Game.Gold(change)
	local game = EngineGlobals.g_pBaldurChitin.m_pObjectGame
	game.m_nPartyGold = game.m_nPartyGold + (change or 0)
	return game.m_nPartyGold
end

-- One frame, ms milliseconds after the last: every pushed menu's elements are asked if enabled.
function Game.Frame(ms)
	Game.clock = Game.clock + (ms or 1000)
	for _, menu in ipairs(Game.pushed) do
		for _, lua in ipairs(menu.enabled) do assert(loadstring("return " .. lua))() end
	end
end
