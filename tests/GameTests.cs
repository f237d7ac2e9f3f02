/*
 * Plays both scenes through the engine stub and checks the game's rules from what they leave
 * behind: label texts, physics values, object lifetimes, and the sound and event lines printed to
 * the console. Every test derives from Play, whose Load resets the time scale, seeds the height
 * record, builds a scene and points the console at a per-test writer that Heard searches. The
 * engine, tweens, player prefs and console are static and shared, so test parallelization is
 * turned off for the whole assembly. A test calls Load before any other helper, because the
 * helpers look objects up by name in the current scene.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the example's scenes as the start does: load, frames, mouse, clicks. The sounds and
/// analytics events the stand-ins print are read from the captured output.
/// </summary>
public abstract class Play
{
    /// <summary>
    /// A new writer per test, because xUnit builds a fresh instance for each test; Load points the
    /// console at it, so Heard counts only this test's lines.
    /// </summary>
    readonly StringWriter output = new StringWriter();

    /// <summary>
    /// Looked up on every use, because a load or a restart replaces the Player object.
    /// </summary>
    protected Player player => GameObject.Find("Player").GetComponent<Player>();
    protected Rigidbody2D body => player.GetComponent<Rigidbody2D>();

    /// <summary>
    /// The time scale is reset because the game changes it, as the tap run's check for 0 shows. The
    /// record goes into PlayerPrefs before the scene is built, so the new Player finds it.
    /// </summary>
    protected void Load(int scene, bool manual = false, float record = 0)
    {
        Console.SetOut(output);
        Time.timeScale = 1;
        PlayerPrefs.SetFloat("maxHeigthRecord", record);
        Scenes.manual = manual;
        Scenes.Register();
        SceneManager.LoadScene(scene);
    }

    /// <summary>
    /// The held state applies to every frame of the call and stays set until the next call. Until
    /// calls this with the default, so it releases the button.
    /// </summary>
    protected static void Frames(int count, bool held = false)
    {
        Engine.mouseHeld = held;
        for (int i = 0; i < count; i++) Engine.Frame();
    }

    /// <summary>
    /// Checks before each frame, so a condition that is already true plays no frame; it fails after
    /// 3000 frames, 50 seconds at time scale 1.
    /// </summary>
    protected static void Until(Func<bool> done)
    {
        for (int i = 0; !done(); i++)
        {
            Assert.True(i < 3000, "never happened");
            Frames(1);
        }
    }

    protected void EnterWater() => Until(() => player.transform.position.y <= player.waterHeigth);

    protected void Click(string button) => GameObject.Find(button).GetComponent<Button>().onClick.Invoke();

    protected void MoveOntoPlayer(string name) => GameObject.Find(name).transform.position = player.transform.position;

    protected static string Text(string name) => GameObject.Find(name)?.GetComponent<Text>().text;

    /// <summary>
    /// The bonus is the third line of debugData; for example, "Acc Bonus: 2.5" gives 2.5.
    /// </summary>
    protected static float Acc() => float.Parse(Text("debugData").Split('\n')[2].Substring("Acc Bonus: ".Length));

    /// <summary>
    /// Trailing whitespace, such as a carriage return, is trimmed before the exact match.
    /// </summary>
    protected int Heard(string line) => output.ToString().Split('\n').Count(l => l.TrimEnd() == line);
}

public class JobTests : Play
{
    [Fact]
    public void MenuStartPlaysAndLoadsTheGame()
    {
        Load(0);
        // One frame first, so Start has run for the menu's behaviours before the click.
        Frames(1);
        Click("startButton");
        Assert.Equal(1, Heard("sound ButtonPress pitch 1"));
        Assert.NotNull(GameObject.Find("Player"));
    }

    [Fact]
    public void AutoRunCountsDownWhileTheGameRuns()
    {
        Load(1);
        Frames(1);
        Assert.True(player.gameStarted);
        Assert.Equal("3", Text("countDown"));
        // Each count step lasts 30 frames, half a second at 1/60 second per frame.
        Frames(30);
        Assert.Equal("2", Text("countDown"));
        Frames(30);
        Assert.Equal("1", Text("countDown"));
        Frames(30);
        Assert.Equal("GO!", Text("countDown"));
        Assert.Equal(3, Heard("sound ButtonPress pitch 2"));
        Frames(70);
        Assert.Null(GameObject.Find("countDown"));
    }

    [Fact]
    public void TapRunWaitsForThePressThenBobsAndSteers()
    {
        Load(1, manual: true);
        Frames(30);
        // Tap mode holds the time scale at 0 until the press, so physics leaves the jet at its
        // start height of 7.
        Assert.Equal(0, Time.timeScale);
        Assert.Equal(7, player.transform.position.y);
        Assert.NotNull(GameObject.Find("howToPlay"));

        Frames(1, held: true);
        Assert.Equal("3", Text("countDown"));
        bool pitchedUp = false;
        Until(() =>
        {
            // At some frame of the countdown the jet points at 80 degrees.
            pitchedUp |= Math.Abs(player.transform.localEulerAngles.z - 80) < 0.01f;
            return player.gameStarted;
        });
        Assert.True(pitchedUp);

        Frames(60);
        float before = body.rotation;
        Frames(10, held: true);
        // Each held frame turns the body by normalRotationSpeed, here ten times.
        Assert.Equal(before + 10 * player.normalRotationSpeed, body.rotation, 3);

        Load(1, manual: true);
        // Even with autoWater turned back on, a press in tap mode still starts the countdown.
        player.autoWater = true;
        Frames(1, held: true);
        Assert.Equal("3", Text("countDown"));
    }

    [Fact]
    public void SwimsFromSpeedAndBonusAndFliesUnderGravity()
    {
        Load(1);
        Frames(2);
        Assert.Equal(player.airGravity, body.gravityScale);
        // Children follow build order: 0 body, 1 fixWing, 2 movingWing, 3 character. In the air
        // only the fixed wing's trail emits.
        Assert.True(player.transform.GetChild(1).GetComponent<TrailRenderer>().emitting);
        Assert.False(player.transform.GetChild(2).GetComponent<TrailRenderer>().emitting);

        EnterWater();
        Frames(1);
        // In water, gravity is off and the moving wing's trail emits.
        Assert.Equal(0, body.gravityScale);
        Assert.True(player.transform.GetChild(2).GetComponent<TrailRenderer>().emitting);
        float acc = Acc();
        Transform jet = player.transform;
        // The vertical speed in water is floatation along the jet's up plus speed and bonus along
        // its right.
        Assert.Equal(jet.up.y * player.floatation + jet.right.y * (player.speed + acc), body.velocity.y, 3);
        Frames(60);
        // Over 60 frames the bonus shrinks by waterDesaceleration per frame.
        Assert.Equal(acc - 60 * player.waterDesaceleration, Acc(), 3);
    }

    [Fact]
    public void SpinsByItselfAndTheHeldDiveClosesTheTutorial()
    {
        Load(1);
        EnterWater();
        Until(() => player.transform.position.y > player.waterHeigth);
        Frames(1);
        float exit = body.rotation;
        Frames(10);
        // After leaving the water, the auto spin turns the body 2.5 degrees per frame.
        Assert.Equal(exit + 10 * 2.5f, body.rotation, 3);

        // Waits until the entry angle is within 5 degrees of the mirrored exit angle, then holds
        // for a single frame.
        Until(() => Math.Abs(player.getInAngle().eulerAngles.z - player.outAngle) < 5);
        Frames(1, held: true);
        Assert.Null(GameObject.Find("tutorial"));
        Assert.Equal(3, player.rotationSpeed);
        Frames(5);
        Assert.Equal(269, body.rotation);
    }

    [Fact]
    public void EntryIsScoredThenTheJetTurnsBackUp()
    {
        Load(1);
        EnterWater();
        Assert.Equal("Perfect Dive", Text("diveText"));
        Assert.Equal(1, Heard("sound EnterWater pitch 1"));
        Frames(200);
        Assert.Equal(280, player.transform.localEulerAngles.z, 2);
        Frames(80);
        Assert.Equal(80 + 7 / player.altitudeAngleRatio, player.transform.localEulerAngles.z, 2);
    }

    [Fact]
    public void HeightsShowAndTheRecordIsSavedWhenPassed()
    {
        Load(1, record: 0);
        Frames(1);
        // With a record of 0, the start height of 7 becomes the current height, the best height
        // and the saved record at once.
        Assert.Equal("7", Text("altitudeText"));
        Assert.Equal("7", Text("maxAltitudeText"));
        Assert.Equal("7", Text("maxAltitudeRecordText"));
        Assert.Equal(7, PlayerPrefs.GetFloat("maxHeigthRecord"));
        Frames(60);
        Assert.Equal(1, Heard("sound Highscore pitch 1"));
        Assert.Equal(7, GameObject.Find("recordLine").transform.position.y);
        Until(() => player.maxHeigth > 20 && body.velocity.y < 0);
        // Passing the record again later plays no second Highscore.
        Assert.Equal(1, Heard("sound Highscore pitch 1"));
    }

    [Fact]
    public void TrickFeedbackFliesToTheSpeedLabel()
    {
        Load(1);
        Frames(1);
        // One extra turn of 360 degrees counts as one backflip at entry.
        body.rotation += 360;
        EnterWater();
        Assert.Equal("Backflip x1", Text("backflipText"));
        Assert.Equal("+", Text("plusText"));
        Text dive = GameObject.Find("diveText").GetComponent<Text>();
        // The dive label starts nearly transparent, is opaque after 30 frames, and 100 frames
        // later is hidden and back at scale 1.
        Assert.True(dive.color.a < 0.1f);
        Frames(30);
        Assert.Equal(1, dive.color.a);
        Frames(100);
        Assert.False(dive.gameObject.activeSelf);
        Assert.Equal(1, dive.transform.localScale.x);
        Assert.Equal("1.2X", Text("currentSpeedText"));
    }

    [Fact]
    public void DeathEndsTheGameWithTheScoreScreen()
    {
        Load(1, record: 0);
        Frames(1);
        // An entry at 200 degrees is fatal, so the game ends with a score of 7.
        body.rotation = 200;
        EnterWater();
        Assert.Equal(1, Heard("sound Death pitch 1"));
        Assert.Equal(1, Heard("event Score 7"));
        Assert.Equal(1, Heard("event Best Score 7"));
        Text[] texts = GameObject.Find("gameEndedScreen").GetComponentsInChildren<Text>();
        // The first two texts are score and record and the third is newRecord, in build order.
        Assert.Equal(new[] { "7", "7" }, texts.Take(2).Select(t => t.text));
        Assert.True(texts[2].gameObject.activeSelf);
        Assert.NotNull(GameObject.Find("confetti"));
        GameObject character = GameObject.Find("character");
        // At death the character is detached from the jet and starts being simulated.
        Assert.Null(character.transform.parent);
        Assert.True(character.GetComponent<Rigidbody2D>().simulated);
    }

    [Fact]
    public void RestartReloadsTheGameWithTheRecord()
    {
        Load(1, record: 0);
        Frames(1);
        body.rotation = 200;
        EnterWater();
        Player dead = player;
        Click("restartButton");
        Frames(1);
        Assert.Equal(1, Heard("sound ButtonPress pitch 1"));
        // The stub's == makes a destroyed Player compare equal to null.
        Assert.True(dead == null);
        Assert.Equal("7", Text("maxAltitudeRecordText"));
    }

    [Fact]
    public void DroneHitsScoreDeepBoundsAreIgnoredAndAirplanesKill()
    {
        Load(1);
        Frames(1);
        MoveOntoPlayer("drone");
        Frames(2);
        Assert.Equal(1, Heard("sound HitDrone pitch 1"));
        // A drone hit counts one destruction and sets the bonus to 1.
        Assert.Equal("Destruction x1", Text("destructionText"));
        Assert.Equal(1, Acc(), 3);

        // Overlapping the deep bounds neither counts as a hit nor ends the game.
        MoveOntoPlayer("DEEP_BOUNDS");
        Frames(1);
        Assert.Equal(1, Heard("sound HitDrone pitch 1"));
        Assert.Null(GameObject.Find("gameEndedScreen"));

        MoveOntoPlayer("airplane");
        Frames(1);
        Assert.Equal(1, Heard("sound Death pitch 1"));
        Assert.NotNull(GameObject.Find("gameEndedScreen"));
    }

    [Fact]
    public void DroneDriftsLeftAndExplodesWhenHit()
    {
        Load(1);
        Frames(1);
        GameObject drone = GameObject.Find("drone");
        float x = drone.transform.position.x;
        Frames(60);
        // Over 60 frames, one second, the drone drifts left by 1 to 2 units.
        Assert.InRange(x - drone.transform.position.x, 0.99f, 2.01f);

        MoveOntoPlayer("drone");
        Frames(1);
        // A hit plays the explosion child, disables the collider and stops the drift; the drone is
        // gone within 100 more frames.
        Assert.True(drone.transform.GetChild(0).GetComponent<ParticleSystem>().isPlaying);
        Assert.False(drone.GetComponent<BoxCollider2D>().enabled);
        x = drone.transform.position.x;
        Frames(60);
        Assert.Equal(x, drone.transform.position.x);
        Frames(40);
        Assert.True(drone == null);
    }

    [Fact]
    public void SoundsPlayWithPitchAndLoop()
    {
        Load(0);
        SoundMananger sounds = SoundMananger.instance;
        // Every Sound gets its own AudioSource, which holds its clip.
        Assert.All(sounds.sounds, s => Assert.Same(s.clip, s.source.clip));
        Assert.Equal(sounds.sounds.Length, sounds.sounds.Select(s => s.source).Distinct().Count());
        sounds.Play("Backflip", 1.3f);
        sounds.PlayLoop("BigClaps");
        Assert.Equal(1, Heard("sound Backflip pitch 1.3"));
        Assert.Equal(1, Heard("sound BigClaps pitch 1 loop"));
    }

    [Fact]
    public void TimmingBarDrainsDuringThePerfectFallAndRatesItsEnd()
    {
        Load(1);
        Frames(30);
        Image fill = GameObject.Find("timmingBar").GetComponent<Image>();
        Assert.InRange(fill.fillAmount, 0.7f, 0.9f);
        EnterWater();
        // Waits for the jet to start climbing, plus one frame for the rating.
        Until(() => body.velocity.y >= 0);
        Frames(1);
        Assert.Equal("INSANE!", Text("congratzText"));
        Assert.Equal(10, GameObject.Find("timmingParticles").GetComponent<ParticleSystem>().particleCount);
    }
}

public class RuleTests : Play
{
    /// <summary>
    /// Exit and entry angles in degrees, with the expected label and bonus; a bonus of -1 marks an
    /// entry that kills.
    /// </summary>
    [Theory]
    [InlineData(80, 280, "Perfect Dive", 2.5f)]
    [InlineData(80, 270, null, 2.2f)]
    [InlineData(80, 255, "Bad Dive", 0f)]
    [InlineData(80, 240, null, -1f)]
    [InlineData(140, 220, null, -1f)]
    public void EntryAngleAgainstExitAngle(float exit, float entry, string feedback, float acc)
    {
        Load(1);
        Frames(1);
        MoveOntoPlayer("drone");
        player.outAngle = exit;
        body.rotation = entry;
        EnterWater();
        Frames(1);
        if (acc < 0)
        {
            Assert.Equal(1, Heard("sound Death pitch 1"));
            return;
        }
        Assert.Null(GameObject.Find("gameEndedScreen"));
        Assert.Equal(feedback, Text("diveText"));
        Assert.Equal(acc, Acc(), 2);
    }

    /// <summary>
    /// Spins added before entry, with the expected bonus and the single clap sound expected; more
    /// spins give bigger claps, and from 3 spins on the bonus stays 3.72.
    /// </summary>
    [Theory]
    [InlineData(1, 3.5f, null)]
    [InlineData(2, 3.7f, "SmallClaps")]
    [InlineData(3, 3.72f, "SmallClaps")]
    [InlineData(5, 3.72f, "MediumClaps")]
    [InlineData(8, 3.72f, "BigClaps")]
    public void SpinsGiveAFallingBonusAndClaps(int spins, float acc, string claps)
    {
        Load(1);
        Frames(1);
        body.rotation += 360 * spins;
        EnterWater();
        Frames(1);
        Assert.Equal("Backflip x" + spins, Text("backflipText"));
        Assert.Equal(acc, Acc(), 2);
        foreach (string clap in new[] { "SmallClaps", "MediumClaps", "BigClaps" })
            Assert.Equal(clap == claps ? 1 : 0, Heard("sound " + clap + " pitch 1"));
    }

    [Fact]
    public void HeldDiveNeedsTheHeightRuleAndTheMirroredAngle()
    {
        // Sets up a one-frame hold in the air with auto spin off and a chosen best height and
        // rotation.
        void HoldInTheAir(float rotation, float maxHeigth)
        {
            Load(1);
            Frames(1);
            player.autoSpinRightAngle = false;
            player.maxHeigth = maxHeigth;
            body.rotation = rotation;
            Frames(1, held: true);
        }

        HoldInTheAir(280, 100);
        Assert.False(player.autoSpinRightAngle);
        // With a best height of 100, the held frame starts no dive, and the body only turns by
        // 2.5.
        Assert.Equal(282.5f, body.rotation);

        // At 200 degrees the hold gives Oops!, a red marker and no turn, and the rotation speed
        // stays 2.5.
        HoldInTheAir(200, 7);
        Assert.Equal(200, body.rotation);
        Assert.Equal("Oops!", Text("oops"));
        Assert.Equal(Color.red, GameObject.Find("greatPlace").GetComponent<Image>().color);
        Assert.Equal(2.5f, player.rotationSpeed);

        // At 280 degrees and a height of 7, the dive starts at rotation speed 3, and the body is
        // at 269 after the frame.
        HoldInTheAir(280, 7);
        Assert.Null(GameObject.Find("oops"));
        Assert.Equal(3, player.rotationSpeed);
        Assert.Equal(269, body.rotation);
    }

    [Fact]
    public void RecordIsReadBackUnlessReset()
    {
        // A saved record of 42 is shown and, since it is not passed, no Highscore plays.
        Load(1, record: 42);
        Frames(60);
        Assert.Equal("42", Text("maxAltitudeRecordText"));
        Assert.Equal(0, Heard("sound Highscore pitch 1"));

        Load(1, record: 42);
        // Set before the first frame; the reset record of 7 then survives a reload.
        player.resetHighscore = true;
        Frames(1);
        Assert.Equal("7", Text("maxAltitudeRecordText"));
        SceneManager.LoadScene(1);
        Frames(1);
        Assert.Equal("7", Text("maxAltitudeRecordText"));
    }

    /// <summary>
    /// The fill left at stop, the rating, its color index, and whether the panel pulses: only the
    /// top three bands pulse.
    /// </summary>
    [Theory]
    [InlineData(0.05f, "INSANE!", 0, true)]
    [InlineData(0.10f, "PERFECT!", 1, true)]
    [InlineData(0.15f, "GREAT!", 2, true)]
    [InlineData(0.20f, "GOOD!", 3, false)]
    [InlineData(0.30f, "OK!", 4, false)]
    [InlineData(0.31f, "MEH!", 5, false)]
    public void TimmingBarRatesEachBand(float fill, string rating, int color, bool pulses)
    {
        Load(1);
        Frames(1);
        TimmingBar bar = GameObject.Find("timmingBar").GetComponent<TimmingBar>();
        bar.GetComponent<Image>().fillAmount = fill;
        // The rating text and color are already set when this call returns, with no frame played.
        bar.stopTween();
        Assert.Equal(rating, Text("congratzText"));
        Assert.Equal(bar.colors[color], GameObject.Find("congratzText").GetComponent<Text>().color);
        Frames(6);
        Assert.Equal(pulses, bar.parent.transform.localScale.x > 1);
    }

    [Fact]
    public void ObstaclesWrapWithNewSpeedsAndOnlyDronesBreak()
    {
        Load(1);
        Frames(1);
        Transform drone = GameObject.Find("drone").transform;
        float x = drone.position.x;
        Frames(1);
        float before = x - drone.position.x;
        // Placed just inside 20 units left of the player; one frame moves it past that line, and
        // it wraps to 20 units right of the player with a new speed.
        drone.position = new Vector3(player.transform.position.x - 19.999f, 0, 0);
        Frames(1);
        Assert.Equal(player.transform.position.x + 20, drone.position.x);
        Frames(1);
        Assert.NotEqual(before, player.transform.position.x + 20 - drone.position.x, 4);

        MoveOntoPlayer("airplane");
        // The airplane is not destructible: after the overlap it keeps its collider, and its
        // explosion never plays.
        Frames(120);
        GameObject airplane = GameObject.Find("airplane");
        Assert.True(airplane.GetComponent<BoxCollider2D>().enabled);
        Assert.False(airplane.transform.GetChild(0).GetComponent<ParticleSystem>().isPlaying);
    }

    [Fact]
    public void ALaterSoundManagerDestroysItself()
    {
        Load(0);
        SoundMananger first = SoundMananger.instance;
        // Added outside a scene build, so its Awake runs during AddComponent.
        SoundMananger second = new GameObject("second").AddComponent<SoundMananger>();
        Frames(1);
        // The second manager is destroyed by the end of the first frame, and the first one stays
        // the instance.
        Assert.True(second == null);
        Assert.Same(first, SoundMananger.instance);
        first.Play("Death");
        Assert.Equal(1, Heard("sound Death pitch 1"));
    }
}
