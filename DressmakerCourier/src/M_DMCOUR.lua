-- Dressmaker Courier, the game side. EEex loads it from override. About once a second, while a game
-- is running, it reads the inbox that DressmakerCourier.exe writes, sends percent% of each gold gain
-- home (counted in DMCOUR_SENT) and gives the party the robes the dress shop has finished.

DMCour_Private_NextTick = -1
-- The party's gold at the last tick; nil until the first tick of a loaded game.
DMCour_Private_LastGold = nil

math.randomseed(os.time())

EEex_Menu_AddMainFileLoadedListener(function()
	EEex_Menu_LoadFile("DMCOUR")
end)

function DMCour_Private_PushMenu()
	Infinity_PushMenu("DMCOUR")
end
EEex_GameState_AddInitializedListener(DMCour_Private_PushMenu)
EEex_Menu_AddAfterMainFileReloadedListener(DMCour_Private_PushMenu)

-- The gold found on loading a save is no gain.
EEex_GameState_AddDestroyedListener(function()
	DMCour_Private_LastGold = nil
end)

function DMCour_Private_PartyGold()
	return EngineGlobals.g_pBaldurChitin.m_pObjectGame.m_nPartyGold
end

function DMCour_Tick()
	local now = Infinity_GetClockTicks()
	if now < DMCour_Private_NextTick or worldScreen ~= e:GetActiveEngine() then return false end
	DMCour_Private_NextTick = now + 1000

	local leader = EEex_Sprite_GetInPortrait(0)
	DMCour_Inbox = nil
	local inbox = loadfile("EEex_scripts/DMCour_Inbox.lua")
	if not leader or not inbox or not pcall(inbox) or type(DMCour_Inbox) ~= "table" then return false end
	inbox = DMCour_Inbox

	-- A game that is not linked yet, or linked to another code, starts a new save line.
	if EEex_GameState_GetGlobalInt("DMCOUR_LINK") ~= inbox.stamp then
		EEex_GameState_SetGlobalInt("DMCOUR_LINK", inbox.stamp)
		EEex_GameState_SetGlobalInt("DMCOUR_RUN", math.random(2000000000))
		EEex_GameState_SetGlobalInt("DMCOUR_SENT", 0)
		EEex_GameState_SetGlobalInt("DMCOUR_ROBES", 0)
	end

	local gold = DMCour_Private_PartyGold()
	if DMCour_Private_LastGold and gold > DMCour_Private_LastGold then
		local share = math.floor((gold - DMCour_Private_LastGold) * inbox.percent / 100)
		if share > 0 then
			EEex_Action_ExecuteResponseStringOnAIBaseInstantly("TakePartyGold(" .. share .. ")", leader)
			EEex_GameState_SetGlobalInt("DMCOUR_SENT", EEex_GameState_GetGlobalInt("DMCOUR_SENT") + share)
		end
	end
	DMCour_Private_LastGold = DMCour_Private_PartyGold()

	local robes = inbox.robes
	for i = math.max(inbox.skip, EEex_GameState_GetGlobalInt("DMCOUR_ROBES")) + 1, #robes do
		EEex_Action_ExecuteResponseStringOnAIBaseInstantly('CreateItem("' .. robes[i] .. '",0,0,0)', leader)
	end
	EEex_GameState_SetGlobalInt("DMCOUR_ROBES", #robes)
	return false
end
