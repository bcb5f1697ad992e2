// The engine's part of the level, which a Unity scene and the engine would do: builds the objects that
// PlayerMovement looks up, sets the inspector values a scene would set, and plays the level on the
// stand-in's loop (stubs/), pressing keys given as BEAT:KEY, e.g. `8:Z 9.5:E 20:Escape`.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Level
{
    public const string SceneName = "Level";

    /// <summary>
    /// The player (music source, PlayerMovement, a child with the Animator), the 3×3 pads around the
    /// middle, a hit location beyond each outer pad facing the middle, and the arrow prefab.
    /// </summary>
    public static PlayerMovement Build()
    {
        EngineLoop.NewScene(SceneName);
        GameObject player = new GameObject("Player");
        player.transform.position = new Vector3(0, 3.3f, 0);
        player.AddComponent<AudioSource>();
        PlayerMovement level = player.AddComponent<PlayerMovement>();
        GameObject dancer = new GameObject("Dancer");
        dancer.transform.SetParent(player.transform);
        dancer.AddComponent<Animator>();

        level.TilesObj = new GameObject("TilesObj");
        for (int x = 0; x < 3; x++)
        {
            for (int y = 0; y < 3; y++)
            {
                GameObject tile = new GameObject($"Tile{x}{y}");
                tile.transform.SetParent(level.TilesObj.transform);
                tile.transform.position = new Vector3((x - 1) * 2f, 0, (y - 1) * 2f);
                tile.AddComponent<Renderer>();
                if (x == 1 && y == 1)
                {
                    continue;
                }
                GameObject hitLocation = new GameObject(x == 2 && y == 1 ? "HitLocation21" : $"{x}{y}HitLocation");
                hitLocation.transform.position = new Vector3((x - 1) * 3f, 0, (y - 1) * 3f);
                hitLocation.transform.rotation = Quaternion.Euler(0, (float)(Math.Atan2(1 - x, 1 - y) * 180 / Math.PI), 0);
                if (x == 2 && y == 1)
                {
                    level.HitLocation21 = hitLocation;
                }
            }
        }
        level.middleLocationObj = new GameObject("Middle");
        level.arrowPrefab = new GameObject("Arrow");
        level.arrowPrefab.AddComponent<Renderer>();
        level.songBpm = 128;
        level.animationsArray = new string[0];
        return level;
    }

    /// <summary>
    /// Plays frames until the first one whose songPositionInBeats (worked out as Update does) reaches
    /// beat, and presses keys in that one; stops when the level asks for another scene.
    /// </summary>
    public static void PlayTo(PlayerMovement level, float beat, params KeyCode[] keys)
    {
        while (SceneManager.sceneToLoad == null)
        {
            float nextBeat = (float)(AudioSettings.dspTime - level.dspSongTime - level.musicStartOffset) / level.secPerBeat;
            if (nextBeat >= beat)
            {
                EngineLoop.Frame(keys);
                return;
            }
            EngineLoop.Frame();
        }
    }

    public static void Main(string[] args)
    {
        PlayerMovement level = Build();
        var presses = args.Select(a => a.Split(':')).Select(p => (beat: float.Parse(p[0], CultureInfo.InvariantCulture), key: Enum.Parse<KeyCode>(p[1])));
        foreach (var press in presses.OrderBy(p => p.beat))
        {
            PlayTo(level, press.beat, press.key);
        }
        PlayTo(level, float.PositiveInfinity);
        Console.WriteLine($"scene {SceneManager.sceneToLoad}, score {level.currentScore}, health {level.health}, " +
            $"high score {PlayerPrefs.GetInt("HighScore")}, dancer at {level.transform.position}");
    }
}
