/*
 * These tests drive PlayerMovement through the scene Level.Build makes and the frames EngineLoop
 * runs, and check health, score, the scene asked for, both audio sources, pad and arrow materials
 * and PlayerPrefs. Level.PlayTo steps whole frames of 1/60 s until a beat is reached and presses
 * keys in that frame. Beats come from each note's _time, so the presses line up with the loaded
 * chart. Each test builds a fresh scene, because EngineLoop.NewScene clears the objects and
 * coroutines, resets the clocks and sets sceneToLoad back to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test plays the level through the example's scene (Level) on the stand-in's loop.</summary>
public class LevelTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this clears the in-memory prefs before every
    /// test; a high score, volume or latency saved by one test would otherwise reach the next.
    /// </summary>
    public LevelTests() => PlayerPrefs.DeleteAll();

    static PlayerMovement Started()
    {
        PlayerMovement level = Level.Build();
        // EngineLoop.Frame calls Start the first time it meets a behaviour and then Update, so
        // after this frame the notes and sections that the tests read exist.
        EngineLoop.Frame();
        return level;
    }

    /// <summary>
    /// Build adds only one AudioSource; index 1 is the next one found, own components before
    /// children's, which the tests take as the effects source.
    /// </summary>
    static AudioSource Effects(PlayerMovement level) => level.GetComponentsInChildren<AudioSource>()[1];

    [Fact]
    public void KeysMapToTheirPadsAndNeighboursTouch()
    {
        PlayerMovement level = Level.Build();
        // Escape falls on (0, 0), the same pad as Z.
        var pads = new Dictionary<string, Vector2Int>
        {
            ["Q"] = new(0, 2), ["W"] = new(1, 2), ["E"] = new(2, 2),
            ["A"] = new(0, 1), ["S"] = new(1, 1), ["D"] = new(2, 1),
            ["Z"] = new(0, 0), ["X"] = new(1, 0), ["C"] = new(2, 0),
            ["Escape"] = new(0, 0),
        };
        Assert.All(pads, pad => Assert.Equal(pad.Value, level.keyToPos(pad.Key)));
        // Diagonals count as neighbours, a pad is not its own neighbour, and pads two apart are
        // not neighbours.
        Assert.True(level.AreNeighbors(new(0, 0), new(1, 0)));
        Assert.True(level.AreNeighbors(new(2, 2), new(1, 1)));
        Assert.False(level.AreNeighbors(new(1, 1), new(1, 1)));
        Assert.False(level.AreNeighbors(new(0, 0), new(2, 0)));
    }

    [Fact]
    public void StartLoadsTheMapAndSendsOneArrowPerNote()
    {
        PlayerMovement level = Started();
        Assert.Equal(128, level.BPM);
        // Rounded to four places to absorb float error; the sections start 32 apart.
        Assert.Equal(new[] { 4.6592f, 36.6592f, 68.6592f }, level.sections.Select(s => MathF.Round(s.timeStart, 4)));
        Assert.Equal(Enumerable.Range(1, 12), level.notes.Select(n => n.index));
        Assert.All(level.notes, note =>
        {
            Vector3 arrow = note.arrowDict[note.keys[0]].transform.position;
            Assert.NotEqual(Vector3.zero, arrow);
            Assert.NotEqual(note.hitLocation.transform.position, arrow);
        });
        Assert.All(level.TilesObj.transform.Cast<Transform>(), tile => Assert.False(tile.GetComponent<Renderer>().enabled));
        // Start ran at dspTime 0, so the music is scheduled three seconds in.
        Assert.Equal(3.0, level.musicSource.playTime);
    }

    [Fact]
    public void PadKeysMoveTheDancerOneKeyAFrameAndSStays()
    {
        PlayerMovement level = Started();
        Level.PlayTo(level, 2, KeyCode.S);
        Level.PlayTo(level, 3);
        Assert.Equal(new Vector3(0, 3.3f, 0), level.transform.position);
        // Q and W come in the same frame, and the dancer ends over Q's pad (0, 2): ((0 - 1) * 2,
        // (2 - 1) * 2) = (-2, 2).
        Level.PlayTo(level, 4, KeyCode.Q, KeyCode.W);
        Level.PlayTo(level, 5);
        Assert.Equal(new Vector3(-2, 3.3f, 2), level.transform.position);
    }

    [Fact]
    public void HittingANoteScoresStopsItsArrowAndLightsItsPad()
    {
        PlayerMovement level = Started();
        PlayerMovement.Note note = level.notes[0];
        GameObject arrow = note.arrowDict["Z"];
        level.health = 50;
        // Z is pressed in the first frame at or past the note's beat: 50 + 30 = 80 health and 20
        // points.
        Level.PlayTo(level, note._time, KeyCode.Z);
        Assert.True(note.notePassed);
        Assert.Equal((80, 20), (level.health, level.currentScore));
        Assert.Contains(note.anim, level.animator.parameters.Select(p => p.name));
        Assert.Equal(note.hitLocation.transform.position, arrow.transform.position);
        Assert.Equal(("handClap1", 2f), (Effects(level).played.name, Effects(level).pitch));
        // Tile00 is Z's pad, (0, 0).
        Assert.Equal(Color.green, level.TilesObj.transform.Find("Tile00").GetComponent<Renderer>().material.color);
        // Six beats on, the health is still 80, so the hit note took no miss.
        Level.PlayTo(level, note._time + 6);
        Assert.Equal(80, level.health);
        Assert.Equal(0f, arrow.GetComponent<Renderer>().material.GetFloat("_AlphaMultiplier"));
        // S is on no note here, so the score stays 20.
        Level.PlayTo(level, note._time + 7, KeyCode.S);
        Assert.Equal((20, 1f), (level.currentScore, Effects(level).pitch));
    }

    [Fact]
    public void HealthGrowsLessOutsideThePerfectWindowAndStopsAt100()
    {
        PlayerMovement level = Started();
        level.health = 90;
        // 90 + 30 would be 120, and the health stops at 100.
        Level.PlayTo(level, level.notes[1]._time, KeyCode.E);
        Assert.Equal(100, level.health);
        // A late hit on C: its arrow is still flying, so no miss was taken before it.
        Level.PlayTo(level, level.notes[5]._time - 0.5f);
        // Frames up to here may have cost health, so it is reset and the late hit alone is
        // measured: 50 + 20 = 70.
        level.health = 50;
        Level.PlayTo(level, level.notes[5]._time + 0.2f, KeyCode.C);
        Assert.Equal(70, level.health);
    }

    [Fact]
    public void AnotherPadPressedInsideTheWindowDoesNotTakeTheNote()
    {
        PlayerMovement level = Started();
        PlayerMovement.Note note = level.notes[0];
        // X is Z's neighbour (1, 0) and is pressed on the note's beat.
        Level.PlayTo(level, note._time, KeyCode.X);
        Assert.False(note.notePassed);
        Level.PlayTo(level, note._time + 6);
        // Only the miss shows: 100 - 20 = 80, with no points.
        Assert.Equal((80, 0), (level.health, level.currentScore));
    }

    [Fact]
    public void AnArrowThatFinishesItsFlightCostsHealthFadesAndScratches()
    {
        PlayerMovement level = Started();
        while (level.health == 100)
        {
            EngineLoop.Frame();
        }
        Assert.Equal(80, level.health);
        Assert.Equal(("scratchSound", 0.35f), (Effects(level).played.name, Effects(level).volume));
        Level.PlayTo(level, level.notes[0]._time + 7);
        Assert.Equal(0f, level.notes[0].arrowDict["Z"].GetComponent<Renderer>().material.GetFloat("_AlphaMultiplier"));
        // The Q arrow flies on past its own hit location to the middle.
        level.health = 100;
        Level.PlayTo(level, level.notes[4]._time + 6);
        // Checked to three decimal places.
        Assert.Equal(0f, Vector3.Distance(level.middleLocationObj.transform.position, level.notes[4].arrowDict["Q"].transform.position), 3);
    }

    [Fact]
    public void LosingWritesABeatenHighScoreAndReloadsTheLevel()
    {
        PlayerMovement level = Started();
        level.notes[0].SaveHighScore(10);
        Level.PlayTo(level, level.notes[0]._time, KeyCode.Z);
        // No frame reaches an infinite beat, so this returns only once the level asks for a scene.
        Level.PlayTo(level, float.PositiveInfinity);
        Assert.Equal((Level.SceneName, 0), (SceneManager.sceneToLoad, level.health));
        // The one hit scored 20, which beats the saved 10.
        Assert.Equal(20, level.notes[0].GetHighScore());
    }

    [Fact]
    public void LosingKeepsAHighScoreThatWasNotBeaten()
    {
        PlayerMovement level = Started();
        level.notes[0].SaveHighScore(50);
        Level.PlayTo(level, float.PositiveInfinity);
        Assert.Equal(Level.SceneName, SceneManager.sceneToLoad);
        Assert.Equal(50, level.notes[0].GetHighScore());
    }

    [Fact]
    public void EscapeOrTheEndOfTheSongLeavesForTheMenu()
    {
        PlayerMovement level = Started();
        // Set false first, so the true asserted afterwards comes from the Escape press.
        Cursor.visible = false;
        Level.PlayTo(level, 4, KeyCode.Escape);
        Assert.Equal(("Menu", true), (SceneManager.sceneToLoad, Cursor.visible));

        // A new scene sets sceneToLoad back to null, so PlayTo runs again.
        level = Started();
        foreach (PlayerMovement.Note note in level.notes)
        {
            Level.PlayTo(level, note._time, Enum.Parse<KeyCode>(note.keys[0]));
        }
        Level.PlayTo(level, float.PositiveInfinity);
        // Escape left the cursor visible, so false means this run hid it again.
        Assert.Equal(("Menu", false), (SceneManager.sceneToLoad, Cursor.visible));
        // Past beat 115, the song was played out rather than left early.
        Assert.True(level.songPositionInBeats > 115f);
    }

    [Fact]
    public void TheVolumeSettingReachesBothSourcesOnTheNextFrame()
    {
        PlayerMovement level = Started();
        Assert.All(level.GetComponentsInChildren<AudioSource>(), source => Assert.Equal(0.7f, source.volume));
        level.notes[0].SaveVolume(0.3f);
        // The saved volume shows only after one more frame has run Update.
        EngineLoop.Frame();
        Assert.All(level.GetComponentsInChildren<AudioSource>(), source => Assert.Equal(0.3f, source.volume));
    }

    [Fact]
    public void TheLatencySettingDelaysEachFlightByItsMilliseconds()
    {
        float FirstMissTime(float latencyMs)
        {
            // Saved before Build, so the level's Start already sees it.
            PlayerPrefs.SetFloat("AudioLatencyOffset", latencyMs);
            PlayerMovement level = Started();
            while (level.health == 100)
            {
                EngineLoop.Frame();
            }
            return Time.time;
        }
        // 500 ms is 0.5 s apart, within 0.02 s, just over one frame of 1/60 s.
        Assert.Equal(0.5f, FirstMissTime(500) - FirstMissTime(0), 0.02f);
    }

    [Fact]
    public void MissOccuredAndTheFadesEndOnTheirTargets()
    {
        PlayerMovement level = Started();
        Renderer arrow = level.notes[0].arrowDict["Z"].GetComponent<Renderer>();
        level.notes[0].MissOccured();
        Assert.Equal(0f, arrow.material.color.a);

        TextMeshPro text = new GameObject("Text").AddComponent<TextMeshPro>();
        Renderer pad = level.TilesObj.transform.Find("Tile11").GetComponent<Renderer>();
        level.StartCoroutine(level.LerpArrowAlpha(1f, 0.25f, 0.5f, arrow));
        level.StartCoroutine(level.LerpAlpha(1f, 0.5f, 0.5f, text));
        level.StartCoroutine(level.LerpColor(Color.blue, Color.green, 0.5f, pad));
        // 40 frames of 1/60 s add up to about 0.67 s, longer than each 0.5 s fade, so each one has
        // ended exactly on its target.
        for (int i = 0; i < 40; i++)
        {
            EngineLoop.Frame();
        }
        Assert.Equal(0.25f, arrow.material.GetFloat("_AlphaMultiplier"));
        Assert.Equal(0.5f, text.color.a);
        Assert.Equal(Color.green, pad.material.color);
    }
}
