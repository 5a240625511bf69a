// Stand-in host: the GameHost input lines for the Misc page's jobs (see README, "Host lines"): the splash scene, the
// pause menu, a Photon connection, the login version check, and scene views meeting duplicate network events.
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

internal static class MiscLines
{
    private static GameObject _pauseMenu;

    /// <summary>Runs the line when it is one of these host lines; false otherwise.</summary>
    public static bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "pretitle":
                new GameObject("Pretitle").AddComponent<Pretitle>();
                return true;
            case "pause":
                if (!_pauseMenu)
                {
                    _pauseMenu = new GameObject("PauseMenu");
                    _pauseMenu.SetActive(false);
                    _pauseMenu.AddComponent<PauseMenuHandler>();
                    new GameObject("Background").transform.SetParent(_pauseMenu.transform, false);
                    StandInGame.AddAudioLevels(_pauseMenu.transform);
                }
                _pauseMenu.SetActive(true);
                StandInEngine.RunFrame(); // the menu lays out its player list in its first frames
                StandInEngine.RunFrame();
                Console.WriteLine("[Host] pause menu open, background " + (_pauseMenu.transform.Find("Background").gameObject.activeSelf ? "shown" : "hidden")
                    + "; players: " + string.Join(", ", _pauseMenu.GetComponentInChildren<AudioLevels>().sliders.Where(row => row && row.gameObject.activeSelf)
                        .Select(row => $"{row.playerName.text} (y {((RectTransform)row.transform).anchoredPosition.y}, height {((RectTransform)row.transform).sizeDelta.y}, {row.percent.text})")));
                return true;
            case "unpause":
                _pauseMenu?.SetActive(false);
                Console.WriteLine("[Host] pause menu closed, background " + (_pauseMenu && _pauseMenu.transform.Find("Background").gameObject.activeSelf ? "shown" : "hidden"));
                return true;
            case "connectionlog":
                new GameObject("ConnectionLog").AddComponent<PlayerConnectionLog>();
                return true;
            case "connect":
                PhotonNetwork.ConnectUsingSettings();
                return true;
            case "login":
                CloudAPI.CheckVersion(response => Console.WriteLine("[Host] login version check answered: VersionOkay=" + response.VersionOkay));
                return true;
            case "sceneview" when words.Length == 3:
                new GameObject(words[2]).AddComponent<PhotonView>().ViewID = int.Parse(words[1]);
                return true;
            case "instantiate" when words.Length == 3:
                var created = PhotonNetwork.NetworkInstantiate(new InstantiateParameters { prefabName = words[1], viewIDs = new[] { int.Parse(words[2]) } }, false, true);
                Console.WriteLine("[Host] instantiate " + words[1] + ": " + (created ? "created" : "refused"));
                return true;
            case "destroy" when words.Length == 2:
                PhotonNetwork.OnEvent(new EventData { Code = 204, CustomData = new ExitGames.Client.Photon.Hashtable { [(byte)0] = int.Parse(words[1]) } });
                return true;
            default:
                return false;
        }
    }
}
