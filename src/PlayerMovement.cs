/*
 * Drives a rhythm game on a 3x3 grid. Start reads a beatmap from streaming assets, schedules the
 * music on the audio clock, and launches one arrow coroutine per note that slides toward that
 * note's hit location. Each frame, Update derives the song position in beats from
 * AudioSettings.dspTime, and HandleInput turns a key press into a grid cell, moves the player cube
 * there and returns the key. Update then matches that key against the notes inside a timing
 * window, adds health and score, stops that note's arrow and lights its tile. An arrow coroutine
 * that runs to its end counts as a miss, costs health and reloads the scene once health reaches
 * zero.
 */
using UnityEngine;
using System.Collections;
using TMPro;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// Expects its scene references to be assigned before Start runs: an Animator on this object or a
/// child, TilesObj with children named Tile plus two digits, middleLocationObj, HitLocation21,
/// arrowPrefab, and scene objects named like 00HitLocation for the other cells.
/// </summary>
public class PlayerMovement : MonoBehaviour
{
    public float songBpm;            // The BPM of the song.
    public float secPerBeat;         // Seconds per beat.
    public float songPosition;       // The position of the song (in seconds).
    public float songPositionInBeats; // The position of the song in beats.
    public float dspSongTime;        // The audio dspTime when the song starts.
    public AudioSource musicSource;  // The AudioSource playing the music.
    /// <summary>
    /// Read only by InitializeTiles; the 3x3 grid used during play comes from InitTiles2 instead.
    /// </summary>
    public int gridSize = 50;
    public float tileSize = 1f;
    /// <summary>
    /// Grid cell the cube stands on, in the same (x, y) layout that keyToPos returns; Start places
    /// it at the centre cell (1,1).
    /// </summary>
    private Vector2Int currentPosition = new Vector2Int(0, 0);
    public float jumpSpeed = 1.2f;
    public float jumpOriginalLength = 0.5f;
    /// <summary>
    /// Half-width, in seconds, of the window in which a key press can claim a note; Update converts
    /// it to beats before comparing.
    /// </summary>
    public float timeToHitNote = 0.18f;
    /// <summary>
    /// A press within this many seconds of the note, converted to beats (0.096 beats at 128 BPM),
    /// earns 30 health instead of 20.
    /// </summary>
    public float timeToHitNotePerfect = 0.045f;
    /// <summary>
    /// Advances once per successful hit; the animation trigger comes from the note at this position
    /// in notes2, not from the note that was hit, so animations play in map order.
    /// </summary>
    public int currentAnimationNoteIndex = 0;
    public GameObject tilePrefab;
    /// <summary>
    /// After InitTiles2 this is 3x3 and indexed [x, y] the way keyToPos returns cells, so the scene
    /// child Tile21 is the cell for key D.
    /// </summary>
    private GameObject[,] tiles;
    /// <summary>
    /// Hits add 20 or 30 and clamp to 0..100; a missed arrow subtracts 20 without clamping, and the
    /// scene reloads once health is 0 or below.
    /// </summary>
    public int health;
    public Transform CubeTransform;
    public int BPM = 128;
    public int currentScore;
    public Animator animator; 
    public bool isJumping = false;
    public float jumpDuration;
    public string animationName;
    public string currentKey;
    public Note[] notes;
    public BeatMapSection[] sections;
    public int currentNoteIndex = 0;
    public int currentSectionIndex;
    /// <summary>
    /// Seconds between the scheduled music start and beat zero of the map; Start replaces this
    /// default with the beatmap's value before anything converts it.
    /// </summary>
    public float musicStartOffset = 2.184f;
    private AudioSource audioSource;
    AudioClip osuClip;
    AudioClip scratchClip;
    public GameObject middleLocationObj;
    AudioClip scratchFailClip;
    AudioClip scratchNoClapClip;
    AudioClip snareDrumClip;
    public GameObject nextTile;
    AudioClip bassClip;
    public float jumpSpeedBoost = 0.1f;
    public float jumpDurationMinus = 0.1f;
    public float noteDisplayTime = 1f;
    public float noteFadeOutTime = 0.25f;
    public string[] animationsArray;
    AudioClip scratchClipDJ;
    public float circleFinalScale = 442.25f;
    public float circleScaleTime = 2f;
    public Note[] notesLogged;
    public int notesLoggedIndex = 0;
    /// <summary>
    /// Start first fills this with a fixed test pattern, then points it at the same array as notes,
    /// so hit detection in Update sees the beatmap notes.
    /// </summary>
    public Note[] notes2;
    bool isSet = false;
    public float circleInitialScale;
    public float arrowSpeed = 2f;
    bool x;
    public GameObject arrowPrefab;
    public float lerpArrowAlphaDuration = 1f;
    /// <summary>
    /// Reassigned every frame in Update from noteDisplayTime; Start uses a local variable of the
    /// same name for each note's travel time instead.
    /// </summary>
    public float arrowSpawnDistance;
    public float circleScaleShrinkSpeed = 2f;
    public GameObject centerTile;
    public float LerpArrowMax = 0.8f;
    public float LerpInitWait = 0.1f;
    public float lerpDuration = 1f;
    public int nextNoteIndex;

    public int oscillate;
    public Vector3 TilesSpawnOffset = Vector3.zero;
    public GameObject HitLocation21;
    public void HandleAnimEnded()
    {
        
    }
    /// <summary>
    /// Maps a key letter to a cell laid out like the keyboard: Q W E form row y=2, A S D row y=1
    /// and Z X C row y=0, with x growing from left to right. Any other string, lower-case letters
    /// included, falls back to (0,0), the same cell as Z.
    /// </summary>
    public Vector2Int keyToPos(string key)
    {
        switch(key){
            case "Z":
                return new Vector2Int(0,0);
                
            case "C":
                return new Vector2Int(2,0);
                
            case "A":
                return new Vector2Int(0,1);
                
            case "Q":
                return new Vector2Int(0,2);
                
            case "W":
                return new Vector2Int(1,2);
                
            case "E":
                return new Vector2Int(2,2);
                
            case "S":
                return new Vector2Int(1,1);
            case "D":
                return new Vector2Int(2,1);
            case "X":
                return new Vector2Int(1,0);
            default:
                return new Vector2Int(0,0);
                
        }
    }

    private void SetJumpSpeed(float beatInterval)
    {

    }

    public Queue<string> animationsQue;
    public int animationsStackPointer;
    public GameObject TilesObj;
    /// <summary>
    /// Shape of the map JSON that JsonUtility fills in Start; field names must match the JSON keys.
    /// Note times and section bounds are in beats, while musicStartOffset is in seconds.
    /// </summary>
    [System.Serializable]
    public class Beatmap
    {
        public Note[] notes;
        public BeatMapSection[] sections;
        public float BPM;
        public float musicStartOffset;
    }
    void Start()
    {
        // Initial position on the grid
        currentPosition = new Vector2Int(1, 1);
        health = 100;
        animationsQue = new Queue<string>();
        osuClip = Resources.Load<AudioClip>("handClap1");
    
        scratchClipDJ = Resources.Load<AudioClip>("scratchSound");
        
        audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.clip = osuClip;
        // The map path is fixed, and ReadAllText throws if the file is missing.
        string json = File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Maps/map11.json"));
        Beatmap beatmap = JsonUtility.FromJson<Beatmap>(json);
        this.sections = beatmap.sections;
        notes = new Note[1000];
        // Replaces the array allocated on the previous line with the deserialized one, so notes is
        // exactly as long as the map's note list.
        this.notes = beatmap.notes;
        this.musicStartOffset = beatmap.musicStartOffset;
        // BPM has to be set before the conversions below, because Seconds2Beats and Beats2Seconds
        // read it; the cast truncates, so a map BPM of 128.6 becomes 128.
        this.BPM = (int)beatmap.BPM;

        Debug.Log("BEATMAP:" + beatmap + beatmap.sections+ beatmap.notes + beatmap.BPM);

        InitTiles2();
        UpdateTileColors();


        foreach (BeatMapSection section in sections)
        {
            if (section != null)
            {
                // Section bounds are moved later by the start offset expressed in beats: at 128
                // BPM, an offset of 2.184 s adds 4.6592 beats to both ends. Null entries are
                // skipped.
                section.timeEnd += Seconds2Beats(musicStartOffset);
                section.timeStart += Seconds2Beats(musicStartOffset);
            }
        }
        // secPerBeat below comes from the inspector field songBpm rather than the map BPM, so
        // songPositionInBeats in Update agrees with note times only while both hold the same
        // value. The music is scheduled three seconds ahead on the audio clock, giving the arrows
        // launched below a fixed start time to count from.
        currentSectionIndex = 0;
        // Get the audio source component.
        musicSource = GetComponent<AudioSource>();

        // Calculate seconds per beat.
        secPerBeat = 1.0f / (songBpm / 60);

        // Record the time when the song starts.
        dspSongTime = (float)AudioSettings.dspTime + 3f;

        // Start the music.
        musicSource.PlayScheduled(dspSongTime);

        // Gives each loaded note a 1-based index matching its array position; null slots get none.
        for(int i = 0; i < notes.Length; i++)
        {
            if (notes[i] != null)
                notes[i].index = i + 1;
        }

        CubeTransform = transform;

        // Takes the first Animator found on this object or its children; HandleInput returns early
        // without one.
        animator = GetComponentsInChildren<Animator>()[0];
        notes2 =new Note[1000];
        // A test pattern that walks along the bottom row and then up column 7; its times are
        // shifted by the offset in beats and indexed before notes2 is repointed below.
        notes2[0] = new Note(3f,new Vector2Int(1,0),0);
        notes2[1] = new Note(4f,new Vector2Int(2,0),0);
        notes2[2] = new Note(5f,new Vector2Int(3,0),0);
        notes2[3] = new Note(6f,new Vector2Int(4,0),0);
        notes2[4] = new Note(7f,new Vector2Int(5,0), 0);
        notes2[5] = new Note(8f,new Vector2Int(6,0),0);
        notes2[6] = new Note(9f,new Vector2Int(7,0),0);
        notes2[7] = new Note(10f,new Vector2Int(7,1),0);
        notes2[8] = new Note(11f,new Vector2Int(7,2),0);
        notes2[9] = new Note(12f,new Vector2Int(7,3),0);
        notes2[10] = new Note(13f,new Vector2Int(7,4),0);
        notes2[11] = new Note(14f,new Vector2Int(7,5),0);
        notes2[12] = new Note(15f,new Vector2Int(7,6),0);
        for(int i = 0; i < notes2.Length;i++){
            if(notes2[i] != null){
                notes2[i]._time += Seconds2Beats(musicStartOffset);
                notes2[i].index = i + 1;
            }
        }
        // The loop below therefore spawns arrows for the map's notes, and because it reads
        // keys[0], every map note needs at least one key.
        notes2 = notes;
        foreach (Note note in notes2)
        {

            // The latency setting is stored in milliseconds; a positive value makes each arrow
            // travel longer and arrive later.
            float timeOffset = PlayerPrefs.GetFloat("AudioLatencyOffset", 0f);
            // Seconds from now until the note's hit time: the scheduled music start, plus the
            // offset, plus the note's beat in seconds, plus latency. Example at 128 BPM with an
            // offset of 2.184 and no latency: a note at beat 8 gives about 3 + 2.184 + 3.75 =
            // 8.934 s.
            float arrowSpawnDistance = ((dspSongTime + beatmap.musicStartOffset + Beats2Seconds(note._time) + (timeOffset / 1000f)) - (float)AudioSettings.dspTime);
            // Turns that time into a starting distance, 17.868 units at an arrowSpeed of 2, so
            // notes due later start farther out.
            float objectDist = arrowSpawnDistance * arrowSpeed;
            // The per-axis share of a diagonal distance; it only reaches the log in the (2,2)
            // branch.
            float x = CalculateX(objectDist);
            // A fresh dictionary per note, keyed by the first key; Update and Note.MissOccured
            // fetch the arrow back through it.
            note.arrowDict = new Dictionary<string, GameObject>();
            Vector2Int inputPos = keyToPos(note.keys[0]);
            GameObject arrow = GameObject.Instantiate(arrowPrefab, Vector3.zero, Quaternion.identity);
            note.arrowDict.Add(note.keys[0], arrow);

            // Each branch picks the hit-location object for the note's cell, gives the arrow that
            // object's rotation, and runs it along that object's forward axis. midDist is the gap
            // from the hit location to middleLocationObj, and anticip is the extra time needed to
            // cover it at arrowSpeed. The trip runs from objectDist along -forward from the world
            // origin to midDist past the hit location. Cell (1,1), reached with S, has no branch,
            // so its arrow stays where it spawned with no coroutine or hit location set.
            if (inputPos.x == 0 && inputPos.y == 0)
            {
                GameObject hitLocation = GameObject.Find("00HitLocation");
                arrow.transform.rotation = hitLocation.transform.rotation;
                float midDist = (middleLocationObj.transform.position - hitLocation.transform.position).magnitude;
                float anticip = midDist / arrowSpeed;
                note.hitLocation = hitLocation;
                note.arrowCoroutine = StartCoroutine(LerpArrow(arrow.transform, (hitLocation.transform.forward.normalized) * -objectDist, hitLocation.transform.position + (midDist) * hitLocation.transform.forward.normalized, arrowSpawnDistance + anticip));

            }
            else if (inputPos.x == 1 && inputPos.y == 0)
            {
                GameObject hitLocation = GameObject.Find("10HitLocation");
                arrow.transform.rotation = hitLocation.transform.rotation;
                float midDist = (middleLocationObj.transform.position - hitLocation.transform.position).magnitude;
                float anticip = midDist / arrowSpeed;
                note.hitLocation = hitLocation;
                note.arrowCoroutine = StartCoroutine(LerpArrow(arrow.transform, (hitLocation.transform.forward.normalized) * -objectDist, hitLocation.transform.position + (midDist) * hitLocation.transform.forward.normalized, arrowSpawnDistance + anticip));
            }
            else if (inputPos.x == 2 && inputPos.y == 0)
            {
                GameObject hitLocation = GameObject.Find("20HitLocation");
                arrow.transform.rotation = hitLocation.transform.rotation;
                float midDist = (middleLocationObj.transform.position - hitLocation.transform.position).magnitude;
                float anticip = midDist / arrowSpeed;
                note.hitLocation = hitLocation;
                note.arrowCoroutine = StartCoroutine(LerpArrow(arrow.transform, (hitLocation.transform.forward.normalized) * -objectDist, hitLocation.transform.position + (hitLocation.transform.forward.normalized) * midDist, arrowSpawnDistance + anticip));
            }
            else if (inputPos.x == 2 && inputPos.y == 1)
            {
                // Unlike the other cells, this one uses the serialized HitLocation21 reference and
                // passes index 1, which makes LerpArrow log its progress every frame.
                arrow.transform.rotation = HitLocation21.transform.rotation;
                Debug.Log("START LERP FOR NOTE: " + note._time.ToString() + " time " + arrowSpawnDistance.ToString() + "HitLoc21" + HitLocation21.transform.position.ToString() + "dist" + objectDist.ToString());

                note.hitLocation = HitLocation21;
                float midDist = (middleLocationObj.transform.position - HitLocation21.transform.position).magnitude;
                float anticip = midDist / arrowSpeed;
                note.arrowCoroutine = StartCoroutine(LerpArrow(arrow.transform, -HitLocation21.transform.forward.normalized * objectDist, HitLocation21.transform.position + HitLocation21.transform.forward.normalized * midDist, arrowSpawnDistance + anticip, 1));
            }
            else if (inputPos.x == 2 && inputPos.y == 2)
            {
                GameObject hitLocation = GameObject.Find("22HitLocation");
                arrow.transform.rotation = hitLocation.transform.rotation;
                float midDist = (middleLocationObj.transform.position - hitLocation.transform.position).magnitude;
                float anticip = midDist / arrowSpeed;
                Debug.Log("DIAGARROW" + x.ToString() + " ARROW" + objectDist.ToString());
                note.hitLocation = hitLocation;
                note.arrowCoroutine = StartCoroutine(LerpArrow(arrow.transform, (-hitLocation.transform.forward.normalized) * objectDist, hitLocation.transform.position + (hitLocation.transform.forward.normalized) * midDist, arrowSpawnDistance + anticip));

            }
            else if (inputPos.x == 0 && inputPos.y == 2)
            {
                GameObject hitLocation = GameObject.Find("02HitLocation");
                arrow.transform.rotation = hitLocation.transform.rotation;
                float midDist = (middleLocationObj.transform.position - hitLocation.transform.position).magnitude;
                float anticip = midDist / arrowSpeed;
                note.hitLocation = hitLocation;
                note.arrowCoroutine = StartCoroutine(LerpArrow(arrow.transform, (hitLocation.transform.forward.normalized) * -objectDist, hitLocation.transform.position + (hitLocation.transform.forward.normalized) * midDist, arrowSpawnDistance + anticip));

            }
            else if (inputPos.x == 0 && inputPos.y == 1)
            {
                GameObject hitLocation = GameObject.Find("01HitLocation");
                arrow.transform.rotation = hitLocation.transform.rotation;
                float midDist = (middleLocationObj.transform.position - hitLocation.transform.position).magnitude;
                float anticip = midDist / arrowSpeed;
                note.hitLocation = hitLocation;
                note.arrowCoroutine = StartCoroutine(LerpArrow(arrow.transform, (hitLocation.transform.forward.normalized) * -objectDist, hitLocation.transform.position + (hitLocation.transform.forward.normalized) * midDist, arrowSpawnDistance + anticip));
            }
            else if (inputPos.x == 1 && inputPos.y == 2)
            {
                GameObject hitLocation = GameObject.Find("12HitLocation");
                arrow.transform.rotation = hitLocation.transform.rotation;
                float midDist = (middleLocationObj.transform.position - hitLocation.transform.position).magnitude;
                float anticip = midDist / arrowSpeed;
                note.hitLocation = hitLocation;
                note.arrowCoroutine = StartCoroutine(LerpArrow(arrow.transform, (hitLocation.transform.forward.normalized) * -objectDist, hitLocation.transform.position + (hitLocation.transform.forward.normalized) * midDist, arrowSpawnDistance + anticip));
            }

        }
       
    }

    
    void OnApplicationQuit()
    {
    }
    private void SaveArrayToJsonFile(Note[] array)
    {

        // Drops null slots and notes timed at 0 or earlier; the rest go through ArrayWrapper
        // because JsonUtility cannot serialize a bare array at the top level.
        Note[] nonNullStructs = Array.FindAll(array, e => e != null && e._time > 0);
        string json = JsonUtility.ToJson(new ArrayWrapper { items = nonNullStructs }, true); // 'true' for pretty print

        // Create a unique filename based on the current date and time
        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // File names carry the time only to the second, so two saves within one second write to
        // the same file and the later one replaces the earlier.
        string fileName = "ArrayData_" + timestamp + ".json";

        // Combine the file name with the persistent data path
        string filePath = System.IO.Path.Combine(Application.persistentDataPath, fileName);

        // Write the JSON data to a file
        System.IO.File.WriteAllText(filePath, json);
        Debug.Log("JSON file saved to: " + filePath);
    }
    void LerpTileColor()
    {
        
    }
    /// <summary>
    /// Multiplies the beats by 60/BPM seconds per beat: at 128 BPM one beat is 0.46875 s and 8
    /// beats are 3.75 s.
    /// </summary>
    float Beats2Seconds(float beats)
    {
        return (1f / (BPM / 60f)) * beats;
    }

    /// <summary>
    /// Inverse of Beats2Seconds: 2.184 s at 128 BPM is 2.1333 × 2.184 = 4.6592 beats.
    /// </summary>
    float Seconds2Beats(float seconds)
    {
        return (BPM / 60f) * seconds;
    }

    /// <summary>
    /// Equals |magnitude|/√2, the leg of a right isosceles triangle with that hypotenuse; an input
    /// of 10 gives about 7.071.
    /// </summary>
    float CalculateX(float magnitude)
    {
        return Mathf.Sqrt((Mathf.Pow(magnitude, 2)) / 2);
    }

    void HighlightNextNote()
    {
        
    }
    void Update()
    {
        // Volume is reread from PlayerPrefs every frame, which on the next frame also undoes the
        // halved volume that LerpArrow sets for the miss sound.
        musicSource.volume = PlayerPrefs.GetFloat("Volume", 0.7f);
        audioSource.volume = PlayerPrefs.GetFloat("Volume", 0.7f);
        // Escape returns to the menu; the rest of this frame still runs, because a non-additive
        // LoadScene completes after the current frame.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Cursor.visible = true;
            SceneManager.LoadScene("Menu");
        }
        // Determine how many seconds since the song started.
        songPosition = (float)(AudioSettings.dspTime - dspSongTime - musicStartOffset);

        // Convert that to the current beat number.
        songPositionInBeats = songPosition / secPerBeat;
        // songPosition stays negative until the scheduled start plus musicStartOffset has passed,
        // so the beat count starts below zero; past beat 115 the level ends and the menu loads
        // with the cursor hidden.
        if(songPositionInBeats > 115f)
        {
            Cursor.visible = false;
            SceneManager.LoadScene("Menu");
        }
        // arrowSpeed times noteDisplayTime beats in seconds: at 128 BPM, 2 × 0.46875 = 0.9375.
        arrowSpawnDistance = arrowSpeed * Beats2Seconds(noteDisplayTime);
              string[] keys; 
        // HandleInput runs every frame even without a press, because it also resets animator
        // triggers and starts the cube's move; it returns null when no key went down this frame.
        if((keys = HandleInput()) != null){
            Debug.Log("LENGTH:" + animationsArray.Length);
            Debug.Log("SONG POSY:" + songPositionInBeats.ToString() + " KEYS " + keys[0]);
            Debug.Log("POSX: " + (songPositionInBeats - musicStartOffset).ToString() + " KEYS " + keys[0]);

            Note note = null;
            // The first unpassed note of the pressed key in array order inside the window is taken.
            // At 128 BPM the window is ±0.384 beats.
            foreach(Note candidate in notes2)
            {
                if(candidate != null && Mathf.Abs(candidate._time - songPositionInBeats) < Seconds2Beats(timeToHitNote) && !candidate.notePassed && Array.IndexOf(candidate.keys, keys[0]) >= 0)
                {
                    note = candidate;
                    break;
                }
            }
            // A press that matches no note only resets the pitch and costs nothing; misses are
            // charged by LerpArrow when an arrow finishes.
            if(note != null){
                note.notePassed = true;
                // A press inside the perfect band earns 30 health and any other press inside the
                // window earns 20; both clamp at 100 and add 20 score.
                if(Mathf.Abs(note._time - songPositionInBeats) <= Seconds2Beats(timeToHitNotePerfect)){
                    health = (int)(Mathf.Clamp((health + 30), 0, 100));
                    
                }else{
                    health = (int)(Mathf.Clamp((health + 20), 0, 100));
                }
                currentScore += 20;
                Vector3 loc = Vector3.zero;
                Debug.Log("NOTE FOUND: "+ note.pos.ToString() );
                // Notes whose cell had no branch in Start keep a null hitLocation, so their arrow
                // is snapped to the world origin.
                if(note.hitLocation != null){
                    loc = note.hitLocation.transform.position;
                }
                // The trigger is set after HandleInput reset every trigger this frame, so it
                // survives until the Animator evaluates it; the next frame's reset clears it
                // again.
                animator.SetTrigger(notes2[currentAnimationNoteIndex++].anim);
                GameObject arrow = note.arrowDict[note.keys[0]];
                arrow.transform.position = loc;
                // Stopping the arrow's coroutine here keeps LerpArrow from reaching its miss
                // branch for a note that was hit.
                StopCoroutine(note.arrowCoroutine);
                // Tints the arrow's own material instance, then fades its alpha over
                // lerpArrowAlphaDuration.
                arrow.GetComponent<Renderer>().material.SetColor("_Color", new Color(255/255f,252/255f,179/255f,1));
                StartCoroutine(LerpArrowAlpha(1f, 0f, lerpArrowAlphaDuration, arrow.GetComponent<Renderer>()));
                // Pitch 2 plays the clap at double speed, an octave up, as hit feedback; a press
                // that matches nothing sets it back to 1.
                audioSource.pitch = 2f;
                audioSource.clip = osuClip;

                audioSource.Play();
                Debug.Log("NOTY: " + (note._time - Seconds2Beats(musicStartOffset)));
                // Stops a stored tile colour coroutine for this note, if there is one, so it
                // cannot overwrite the green set below.
                if(note.LerpColorCoroutine != null){
                    StopCoroutine(note.LerpColorCoroutine);
                }
                
                // Lights each cell named by the note's keys. Tiles start hidden and transparent
                // from InitTiles2, so both the opaque green colour and the renderer flag are set.
                // nextNoteIndex advances once per key, not once per note.
                foreach(string key in note.keys){
                    Vector2Int pos = keyToPos(key);
                    tiles[pos.x, pos.y].GetComponent<Renderer>().material.color = Color.green;
                    tiles[pos.x, pos.y].GetComponent<Renderer>().enabled = true;
                    note.notePassed = true;
                    nextNoteIndex++;
                }
                // Returning here skips the pitch reset in the else branch.
                return;
            }else{
                audioSource.pitch = 1f;
            }
        }
    }
    /// <summary>
    /// Fades the shader float _AlphaMultiplier on the renderer's material instance by game time, so
    /// the fade follows Time.timeScale. The final value is written after the loop because t on the
    /// last frame stays below 1.
    /// </summary>
    public IEnumerator LerpArrowAlpha(float startAlpha, float endAlpha, float duration, Renderer renderer)
    {
        float startTime = Time.time;
        Material material = renderer.material;
        while (Time.time - startTime < duration)
        {
            // Calculate the normalized time factor between 0 and 1
            float normalizedTime = (Time.time - startTime) / duration;
            
            // Linearly interpolate between startAlpha and endAlpha using normalizedTime
            float newValue = Mathf.Lerp(startAlpha, endAlpha, normalizedTime);
            
            // Set the new value back to the material property
            material.SetFloat("_AlphaMultiplier", newValue);
            
            yield return null;

        }
        material.SetFloat("_AlphaMultiplier", endAlpha);
    }
    /// <summary>
    /// Applies the start alpha at once, then lerps only alpha; RGB stays as read at the start.
    /// </summary>
    public IEnumerator LerpAlpha(float startAlpha, float endAlpha, float duration, TextMeshPro textMeshPro)
    {
        float startTime = Time.time;
        Color currentColor = textMeshPro.color;
        currentColor.a = startAlpha;
        textMeshPro.color = currentColor;

        while (Time.time - startTime < duration)
        {
            float t = (Time.time - startTime) / duration;
            float a = Mathf.Lerp(startAlpha, endAlpha, t);
            currentColor.a = a;
            textMeshPro.color = currentColor;
            yield return null;
        }
        currentColor.a = endAlpha;
        textMeshPro.color = currentColor;
    }
    /// <summary>
    /// Accumulates deltaTime; Vector3.Lerp clamps t, so an overshooting last frame still lands on
    /// end, and a duration of 0 skips the loop and snaps straight to end.
    /// </summary>
    private IEnumerator ScaleOverTime(Transform target, Vector3 start, Vector3 end, float duration)
    {
        float elapsedTime = 0f;

        while (elapsedTime < duration)
        {
            // Increase elapsed time by the time since last frame
            elapsedTime += Time.deltaTime;
            
            // Calculate the normalized time factor between 0 and 1
            float t = elapsedTime / duration;
            
            // Linearly interpolate between start and end scale using normalized time
            target.localScale = Vector3.Lerp(start, end, t);
            
            yield return null;
        }
        target.localScale = end; // Ensure the scale is set to the end scale
    }

    /// <summary>
    /// Eases with 1 − 2^(−10t): at half time 0.96875 of the change is done, and at t=1 only
    /// 1023/1024, so end is written after the loop. RGB is reread from the material on every frame.
    /// </summary>
    IEnumerator CircleAlphaOverTime(Renderer renderer, float start, float end, float duration)
    {
        float elapsedTime = 0f;
        Material material = renderer.material;
        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;
            float timeFraction = Mathf.Clamp01(elapsedTime / duration);
            
            // Ease-out exponential interpolation
            float easeOutTimeFraction = 1 - Mathf.Pow(2, -10 * timeFraction);

            // Calculate interpolated color
            material.color = new Vector4(material.color.r, material.color.g, material.color.b, Mathf.Lerp(start,end, easeOutTimeFraction));
            yield return null;
        }
        material.color = new Vector4(material.color.r, material.color.g, material.color.b, end);
    }

    /// <summary>
    /// Cubing the time fraction makes the change start slowly: at half the duration the colour is
    /// only 0.125 of the way to end.
    /// </summary>
    IEnumerator LerpColorEaseIn(Color start, Color end, float duration, Renderer target)
    {
        float elapsedTime = 0f;

        while (elapsedTime < duration)
        {
            // Increment the elapsed time by the time since the last frame
            elapsedTime += Time.deltaTime;
            
            // Calculate the normalized time, ensuring it's between 0 and 1
            float normalizedTime = Mathf.Pow(Mathf.Clamp01(elapsedTime / duration), 3);
            
            Color newColor = Color.Lerp(start, end, normalizedTime);

            // Apply the interpolated color to the target
            target.material.color = newColor;

            // Wait for the next frame
            yield return null;
        }

        // Ensure the final color is exactly the target color
        target.material.color = end;
    }


    /// <summary>
    /// SmoothStep eases both ends of the change, which is timed by Time.time.
    /// </summary>
    public IEnumerator LerpColor(Color startColor, Color endColor, float duration, Renderer renderer)
    {
        float startTime = Time.time;

        while (Time.time - startTime < duration)
        {
            float t = (Time.time - startTime) / duration;
            float u = Mathf.SmoothStep(0, 1, t);
            Color newColor = Color.Lerp(startColor, endColor, u);
            renderer.material.color = newColor;

            yield return null;
        }
        renderer.material.color = endColor;
    }
    /// <summary>
    /// Moves the arrow on the audio DSP clock rather than frame time, so it stays in step with the
    /// music scheduled in Start. Update stops this coroutine on a hit, so running to completion
    /// means the note was missed.
    /// </summary>
    public IEnumerator LerpArrow(Transform target, Vector3 pointA, Vector3 pointB, float duration, int index = 0)
    {
        float startTime = (float)AudioSettings.dspTime;
        while ((float)AudioSettings.dspTime - startTime <= duration)
        {

            float distance = Vector3.Distance(pointA,
                    pointB);
            
            
            // The distance factors cancel, so t is simply elapsed/duration: 2 s into a 4 s trip
            // gives t = 0.5.
            float t = ((float)AudioSettings.dspTime - startTime) * distance/ duration / distance;
            if(index == 1){
                float songPosBeats = (float)(AudioSettings.dspTime - dspSongTime - musicStartOffset) / secPerBeat;
                Debug.Log("NOTE0:" + ((Time.time - startTime).ToString() + "SONGPOSBEATS: " + songPosBeats.ToString() +" LOCATION: " + target.position.ToString()));
            }
            target.position = Vector3.Lerp(pointA, pointB, t);
            yield return null;
        }
        // Reaching this point means no hit stopped the coroutine, so the note is scored as a miss.
        target.position = pointB;
        StartCoroutine(LerpArrowAlpha(1f,0f,lerpArrowAlphaDuration, target.gameObject.GetComponent<Renderer>()));

        Debug.Log("HEALTH:" + health);
        health -= 20;
        // The miss sound plays at half volume; Update restores the full volume on the next frame.
        audioSource.volume = 0.5f * PlayerPrefs.GetFloat("Volume", 0.7f);
        audioSource.clip = scratchClipDJ;
        audioSource.Play();


        // On death, the high score is saved if it was beaten and the active scene reloads,
        // restarting the level.
        if (health <= 0)
        {
            if (PlayerPrefs.GetInt("HighScore") < currentScore)
            {
                PlayerPrefs.SetInt("HighScore", currentScore);
            }
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
            
        }
    }

    /// <summary>
    /// Waits LerpInitWait in scaled seconds, then moves CubeTransform, which is this object's
    /// transform, in a straight line from A to B. Several runs can overlap if keys come faster than
    /// they finish, each writing the position.
    /// </summary>
    public IEnumerator LerpObject(Vector3 pointA, Vector3 pointB, float duration)
    {
        yield return new WaitForSeconds(LerpInitWait);
        float startTime = Time.time;

        while (Time.time - startTime < duration)
        {
            float distance = Vector3.Distance(pointA, pointB);
            float t = ((Time.time) - startTime) * distance/ duration / distance;
            CubeTransform.position = Vector3.Lerp(pointA, pointB, t);
            yield return null;
        }
        CubeTransform.position = pointB;
    }
    /// <summary>
    /// Spawns gridSize × gridSize tiles at tileSize spacing on the XZ plane plus the offset,
    /// replacing the tiles array. Each prefab needs a child named "Text (TMP)" with a TextMeshPro,
    /// whose text is blanked.
    /// </summary>
    void InitializeTiles()
    {
        tiles = new GameObject[gridSize, gridSize];


        for (int x = 0; x < gridSize; x++)
        {
            for (int z = 0; z < gridSize; z++)
            {
                GameObject tile = Instantiate(tilePrefab, new Vector3(x * tileSize, 0, z * tileSize) + TilesSpawnOffset, Quaternion.identity);
                TextMeshPro text = tile.transform.Find("Text (TMP)").gameObject.GetComponent<TextMeshPro>();
                Debug.Log("TEXT:" + text);
                text.text = " ";
                tiles[x, z] = tile;
            }
        }
    }
    void InitTiles2()
    {
        // Builds the 3x3 lookup from existing scene children instead of spawning tiles; cells with
        // no matching child stay null and are logged as such.
        tiles = new GameObject[3, 3];


        // Get the parent GameObject holding the tiles
        GameObject parentObject = TilesObj;

        if (parentObject == null)
        {
            Debug.LogError("Parent GameObject 'TilesObj' not found.");
            return;
        }

        // Iterate through all the child GameObjects in the parent
        foreach (Transform child in parentObject.transform)
        {
            // Every child whose name starts with Tile is made transparent and hidden, even if its
            // name then fails the pattern check; Update shows and recolours cells on hits.
            if (child.gameObject.name.StartsWith("Tile"))
            {
                // Extract the numeric part of the GameObject's name (e.g., "Tile00" -> "00")
                string gameObjectName = child.gameObject.name;
                child.gameObject.GetComponent<Renderer>().material.color *= new Vector4 (1,1,1,0);
                child.gameObject.GetComponent<Renderer>().enabled = false;
                // Check if the name has the expected format
                if (gameObjectName.Length >= 5 && char.IsDigit(gameObjectName[gameObjectName.Length - 1]) && char.IsDigit(gameObjectName[gameObjectName.Length - 2]))
                {
                    // Parse the last two digits as row and column
                    int row = gameObjectName[gameObjectName.Length - 2] - '0';
                    // Subtracting '0' turns the digit characters into 0–9, so only the upper bound
                    // can fail. "Tile21" gives row 2, col 1, which is x=2, y=1 in keyToPos terms.
                    // If two children share digits, the later one in hierarchy order wins.
                    int col = gameObjectName[gameObjectName.Length - 1] - '0';

                    // Check if the row and column are within the valid range
                    if (row >= 0 && row <= 2 && col >= 0 && col <= 2)
                    {
                        // Assign the child GameObject to the corresponding position in the tiles array
                        tiles[row, col] = child.gameObject;
                    }
                    else
                    {
                        Debug.LogWarning($"Child GameObject '{gameObjectName}' has digits out of range.");
                    }
                }
                else
                {
                    Debug.LogWarning($"Child GameObject '{gameObjectName}' does not match the expected pattern.");
                }
            }
        }

        // Log the tile assigned to each position
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                if (tiles[row, col] != null)
                {
                    Debug.Log($"tiles[{row},{col}] = {tiles[row, col].name}");
                }
                else
                {
                    Debug.Log($"tiles[{row},{col}] is null");
                }
            }
        }
    }
    private void UpdateTileColors()
    {
    }
     /// <summary>
     /// Sets isJumping for the length of the wait. A waits 0.325 s and every other caller 0.3415 s,
     /// because HandleInput passes Q for Q, E, C, Z and S. It then looks for a note within 0.05
     /// beats of Time.time in beats, which is game time rather than song position, and only logs
     /// the result.
     /// </summary>
     IEnumerator HandleIsJumping(KeyCode keyCode = KeyCode.Q)
    {
        isJumping = true;
        if(keyCode == KeyCode.A){
            yield return new WaitForSeconds(0.325f);
        }else{
        yield return new WaitForSeconds(0.3415f);
        }
        Note soonNote = null;
        foreach(Note note in notes){
            if(note != null && Mathf.Abs((Time.time * (BPM/60f)) - note._time) < 0.05f){
                soonNote = note;
                break;
            }
        }
        if(soonNote == null){
            Debug.Log("XXX LOSE");
        }else{
            Debug.Log("XXX DONT LOSE");
        }
        isJumping = false;
    }

    string[] HandleInput()
    {
        Vector2Int oldPosition = currentPosition;
        string[] hits = null;
        
        if (animator == null)
        {
            return null;
        }

        // Clears every trigger parameter each frame before Update may set a new one, so triggers
        // never queue across frames; the named resets below repeat this for the listed names.
        ResetAllAnimatorTriggers(animator);
        animator.ResetTrigger("1");
        animator.ResetTrigger("2");
        animator.ResetTrigger("3");
        animator.ResetTrigger("4");

        foreach(string s in new[] { "flareLeft", "flareBack", "flareRight", "flareFront", "flareTrans1", "flareTrans2", "flareTrans3", "flareTrans4", "flareTrans5", "spinRight", "spinFront", "spinLeft", "spinBack", "spinTrans1", "lowSpinLeft", "lowSpinBack", "lowSpinRight", "lowSpinFront" })
        {
                animator.ResetTrigger(s);
        }
            // Keys are checked in a fixed order, so if several go down in one frame only the first
            // of Q, W, E, D, C, X, Z, A, S counts.
            if (Input.GetKeyDown(KeyCode.Q))
            {
                StartCoroutine(HandleIsJumping(KeyCode.Q));
                MoveDiagonalLeftUp();

                hits = new[] { "Q" };
            }
            else if (Input.GetKeyDown(KeyCode.W))
            {
                StartCoroutine(HandleIsJumping(KeyCode.W));
                MoveUp();
                
                hits = new[] { "W" };

            }
            else if (Input.GetKeyDown(KeyCode.E))
            {
                StartCoroutine(HandleIsJumping(KeyCode.Q));
                MoveDiagonalRightUp();
                hits = new[] { "E" };
            }
            else if (Input.GetKeyDown(KeyCode.D))
            {
                StartCoroutine(HandleIsJumping(KeyCode.D));
                MoveRight();
                hits = new[] { "D" };
            }
            else if (Input.GetKeyDown(KeyCode.C))
            {
                StartCoroutine(HandleIsJumping(KeyCode.Q));
                MoveDiagonalRightDown();

                hits = new[] { "C" };
            }
            else if (Input.GetKeyDown(KeyCode.X))
            {
                StartCoroutine(HandleIsJumping(KeyCode.X));
                MoveDown();
                hits = new[] { "X" };
            }
            else if (Input.GetKeyDown(KeyCode.Z))
            {
                StartCoroutine(HandleIsJumping(KeyCode.Q));
                MoveDiagonalLeftDown();
                hits = new[] { "Z" };
            }
            else if (Input.GetKeyDown(KeyCode.A))
            {
                StartCoroutine(HandleIsJumping(KeyCode.A));
                MoveLeft();
                hits = new[] { "A" };
            }
            else if (Input.GetKeyDown(KeyCode.S))
            {
                // S reports a hit for the centre cell but calls no move, so the cube stays on its
                // current cell.
                StartCoroutine(HandleIsJumping(KeyCode.Q));
                hits = new[] { "S" };
            }



        // Set to 3 every frame and lowered to 2 only in a frame where the cell changed.
        animator.SetFloat("speedMultiplier", 3f);
        if (oldPosition != currentPosition)
        {
            // Both branches assign the same values, so adjacent and distant jumps move alike.
            if (AreNeighbors(oldPosition, currentPosition))
            {
                lerpDuration = 0.1f;
                LerpInitWait = 0.1f;
                animator.SetFloat("speedMultiplier",2f);

            }
            else
            {
                lerpDuration = 0.1f;
                LerpInitWait = 0.1f;
                animator.SetFloat("speedMultiplier", 2f);
            }


            // Needs both cells filled by InitTiles2; the cube travels at a fixed height of 3.3
            // between the tiles' x and z positions.
            Transform oldTileTransform = tiles[oldPosition.x, oldPosition.y].transform;
            Transform currentTileTransform = tiles[currentPosition.x, currentPosition.y].transform;
            float heightOffset = 3.3f;
            // LerpObject reads LerpInitWait inside this call, before its first yield, so the 0.1 s
            // just assigned is the value that applies.
            StartCoroutine(LerpObject(new Vector3(oldTileTransform.position.x, heightOffset, oldTileTransform.position.z), new Vector3(currentTileTransform.position.x, heightOffset, currentTileTransform.position.z), lerpDuration));
            
        }
        return hits;

    }
    /// <summary>
    /// Resets every parameter of trigger type; parameters of other types are left untouched.
    /// </summary>
    public void ResetAllAnimatorTriggers(Animator animator)
    {
        foreach (var parameter in animator.parameters)
        {
            if (parameter.type == AnimatorControllerParameterType.Trigger)
            {
                animator.ResetTrigger(parameter.name);
            }
        }
    }

    /// <summary>
    /// Each Move method sets an absolute cell matching keyToPos for its key rather than stepping
    /// from the current cell, so MoveUp always lands on (1,2).
    /// </summary>
    void MoveDiagonalLeftUp()
    {
        currentPosition.x = 0;
        currentPosition.y = 2;
    }

    void MoveUp()
    {
        currentPosition.x = 1;
        currentPosition.y = 2;
    }
    void MoveDiagonalRightUp()
    {
        currentPosition.x = 2;
        currentPosition.y = 2;
    }
    void MoveRight()
    {
        currentPosition.x = 2;
        currentPosition.y = 1;
    }

    void MoveDiagonalRightDown()
    {
        currentPosition.x = 2;
        currentPosition.y = 0;
    }
    void MoveDown()
    {
        currentPosition.x = 1;
        currentPosition.y = 0;
    }
    void MoveDiagonalLeftDown()
    {
        currentPosition.x = 0;
        currentPosition.y = 0;
    }
    void MoveLeft()
    {
        currentPosition.x = 0;
        currentPosition.y = 1;
    }
    /// <summary>
    /// Eight-neighbour adjacency: one step in x, in y, or in both. Identical cells are not
    /// neighbours; (0,0) and (1,1) are, while (0,0) and (2,0) are not.
    /// </summary>
    public bool AreNeighbors(Vector2Int pos1, Vector2Int pos2)
    {
        // Calculate the absolute differences in positions
        int distanceX = System.Math.Abs(pos1.x - pos2.x);
        int distanceY = System.Math.Abs(pos1.y - pos2.y);

        // Check if the objects are neighbors (distance is 1 in X, Y or both)
        if ((distanceX == 1 && distanceY == 0) || (distanceY == 1 && distanceX == 0) || (distanceX == 1 && distanceY == 1))
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// JsonUtility fills the public fields from the map, including times in beats, keys and anim.
    /// It does not serialize the Dictionary, which Start creates at runtime along with the
    /// coroutine and hit location. pos is stored through x and y.
    /// </summary>
    [System.Serializable]
    public class Note
    {
        public float _time;
        public string aud = "hitsound5";
        public Color color = Color.blue;
        public string anim = "flareLeft";
        public string[] keys;
        /// <summary>
        /// Handle of this note's LerpArrow run; Update stops it when the note is hit.
        /// </summary>
        public Coroutine arrowCoroutine;
        public Dictionary<string, GameObject> arrowDict;
        public bool lerpStarted;
        public GameObject tile;
        public GameObject hitLocation;
        /// <summary>
        /// Set on a hit so the same note cannot be claimed twice.
        /// </summary>
        public bool notePassed;
        public int x;
        public int y;
        public int index;
        public Coroutine LerpColorCoroutine;
        public Vector2Int pos {
            get {
                return new Vector2Int(x, y);
            }
            
            
            set
            {
                x = value.x;
                y = value.y;
            }
        }

        public void SaveHighScore(int score)
        {
            // Uses the same PlayerPrefs key that LerpArrow writes on death.
            PlayerPrefs.SetInt("HighScore", score);
            PlayerPrefs.Save();
        }

        // Function to retrieve the high score
        public int GetHighScore()
        {
            return PlayerPrefs.GetInt("HighScore", 0); // Default to 0 if no high score is found
        }

        // Function to save volume
        public void SaveVolume(float volume)
        {
            PlayerPrefs.SetFloat("Volume", volume);
            PlayerPrefs.Save();
        }

        // Function to retrieve the saved volume
        public float GetVolume()
        {
            // Its default of 1.0 differs from the 0.7 default read in Update and LerpArrow.
            return PlayerPrefs.GetFloat("Volume", 1.0f); // Default to full volume if not found
        }
        /// <summary>
        /// This constructor and the next leave keys null; only the string-array constructor sets
        /// keys.
        /// </summary>
        public Note( float time, Vector2Int pos, int index=0)
        {
            this._time = time;
            this.pos = pos;
            this.index = index;
            this.color = Color.blue;
        }
        public Note(float time, Vector2Int pos, Color color)
        {
            this._time = time;
            this.pos = pos;
            this.color = color;
        }

   	    public Note(float time, Vector2Int pos, string[] keys)
   	    {
   		    this._time = time;
   		    this.pos = pos;
   		    this.keys = new string[keys.Length];
   		    // Copies the caller's array, so later changes to it do not reach the note.
   		    Array.Copy(keys, this.keys, keys.Length);
   	    }
        /// <summary>
        /// Hides the note's arrow by zeroing its material alpha; this needs the arrowDict filled in
        /// Start and a first key.
        /// </summary>
        public void MissOccured()
        {
            arrowDict[keys[0]].GetComponent<Renderer>().material.color *= new Vector4(1,1,1,0);

        }
    };
    /// <summary>
    /// Start times and end times are in beats; Start moves both later by the music start offset.
    /// </summary>
    [System.Serializable]
    public class BeatMapSection
    {
        public float timeStart;
        public float timeEnd;
        public float beatInterval;
        public BeatMapSection(float timeStart, float timeEnd, float beatInterval)
        {
            this.timeStart = timeStart;
            this.timeEnd = timeEnd;
            this.beatInterval = beatInterval;
        }
    };
    /// <summary>
    /// Needed because JsonUtility requires an object at the top level; the array appears in the
    /// JSON under the key items.
    /// </summary>
    [System.Serializable]
    private class ArrayWrapper
    {
        public Note[] items;
    }
}
