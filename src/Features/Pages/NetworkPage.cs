/*
 * Defines the "Network" page, which has the lowest SortOrder shown (1). Build adds submenus for
 * players, recent players, blacklist, friends, profile, connection, Steam join links, voice chat
 * and text chat. It also inserts the All Players submenu by passing its own builder to
 * AllPlayersPageBuilder.Build. Profile nests three levels deep: Profile, then Name Color, then
 * Per-Letter Colors.
 */
using TelvaRen.Core;
using TelvaRen.Features.Actions;
using TelvaRen.Features.Misc;
using TelvaRen.Features.Network;
using TelvaRen.Features.Network.Friends;
using TelvaRen.Features.Player;

namespace TelvaRen.Features.Pages;

public class NetworkPage : TelvaRen.Core.FeaturePage
{
	public override string Name => "Network";

	public override int SortOrder => 1;

	protected override void Build(FeaturePageBuilder page)
	{
		page.AddSubmenu("Players", delegate(FeaturePageBuilder players)
		{
			players.Add<DisplayPlayerInfoPanel>();
			players.Add<SortPlayerList>();
			players.AddBreak();
			players.Add<PlayerDirectory>();
		});
		// This call takes the page builder itself and runs outside any submenu callback, so All
		// Players lands at page level, right after Players.
		AllPlayersPageBuilder.Build(page);
		page.AddSubmenu("Recent Players", delegate(FeaturePageBuilder recent)
		{
			// Recent Players, Blacklist and Friends share one layout: search (and sort, where
			// present), a break, then the directory.
			recent.Add<RecentPlayersSearch>();
			recent.Add<RecentPlayersSortBy>();
			recent.AddBreak();
			recent.Add<RecentPlayersDirectory>();
		});
		page.AddSubmenu("Blacklist", delegate(FeaturePageBuilder blacklist)
		{
			blacklist.Add<PlayerBlacklistSearch>();
			blacklist.Add<PlayerBlacklistSortBy>();
			blacklist.AddBreak();
			blacklist.Add<PlayerBlacklistDirectory>();
		});
		page.AddSubmenu("Friends", delegate(FeaturePageBuilder friends)
		{
			friends.Add<FriendsSearch>();
			friends.AddBreak();
			friends.Add<FriendsDirectory>();
		});
		page.AddSubmenu("Profile", delegate(FeaturePageBuilder profile)
		{
			profile.Add<UsernameValue>();
			profile.Add<SetUsername>();
			profile.Add<ResetUsername>();
			profile.AddSubmenu("Name Color", delegate(FeaturePageBuilder colors)
			{
				colors.Add<NameColorStatus>();
				colors.AddBreak();
				colors.Add<SetUsernameColor>();
				colors.Add<ApplyUniformNameColor>();
				// Per-letter colours get their own submenu, with the apply entry after a break.
				// The uniform colour options stay in Name Color.
				colors.AddSubmenu("Per-Letter Colors", delegate(FeaturePageBuilder letters)
				{
					letters.Add<PerLetterNameColorDirectory>();
					letters.AddBreak();
					letters.Add<ApplyPerLetterNameColors>();
				});
				// A break sets the reset entry apart at the end of Name Color, after the
				// Per-Letter submenu.
				colors.AddBreak();
				colors.Add<ResetUsernameColor>();
			});
		});
		// The parameter is named lobby, but the submenu title is Connection.
		page.AddSubmenu("Connection", delegate(FeaturePageBuilder lobby)
		{
			lobby.Add<LeaveLobby>();
			lobby.Add<RejoinLobby>();
			lobby.AddBreak();
			lobby.Add<CopyLobbyJoinLink>();
			lobby.Add<CurrentRoomInfoDirectory>();
		});
		page.AddSubmenu("Steam Join Link", delegate(FeaturePageBuilder steam)
		{
			steam.Add<JoinLobbyLinkValue>();
			steam.Add<JoinFromSteamLink>();
			steam.Add<SteamLobbyLinkInfoDirectory>();
		});
		page.AddSubmenu("Voice Chat", delegate(FeaturePageBuilder voice)
		{
			voice.Add<NoMoreAudioFilters>();
			voice.Add<HearPassedOutPlayers>();
			voice.AddBreak();
			voice.Add<VoiceChatFixer>();
			voice.Add<ReconnectVoiceChat>();
			voice.Add<VoiceChatStatusDirectory>();
		});
		page.AddSubmenu("Text Chat", delegate(FeaturePageBuilder chat)
		{
			chat.Add<TextChat>();
			chat.AddBreak();
			chat.Add<ChatShowAvatars>();
			chat.Add<ChatShowTimestamps>();
			chat.Add<ChatAllowRichText>();
			chat.Add<ChatFontSize>();
			chat.Add<ChatPanelOpacity>();
			chat.Add<ChatScale>();
			chat.Add<ChatFadeDelay>();
			chat.Add<ChatMaxHistory>();
		});
	}
}
