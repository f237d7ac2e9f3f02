// The start: does the engine's part for the game. It lays out the two scenes in code, as the editor
// would, plays frames and takes the player's mouse as typed commands, one a line:
// click start | click restart | wait N | hold N. The argument "manual" turns on the tap-to-start mode.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public static class Scenes
{
    /// <summary>
    /// Read only when the Game scene is built: true turns off the player's autoSpin and autoWater,
    /// so it has to be set before that scene loads.
    /// </summary>
    public static bool manual;

    /// <summary>
    /// Each name becomes one Sound whose clip has the same name, and the sound lines printed on
    /// play show that name.
    /// </summary>
    static readonly string[] soundNames =
        { "ButtonPress", "Highscore", "Backflip", "EnterWater", "Death", "HitDrone", "SmallClaps", "MediumClaps", "BigClaps" };

    /// <summary>
    /// Maps build index 0 to the menu and 1 to the game; LoadScene runs the mapped builder, so this
    /// has to come before the first load.
    /// </summary>
    public static void Register()
    {
        Engine.AddScene(0, Menu);
        Engine.AddScene(1, Game);
    }

    /// <summary>
    /// Built again in each scene, because loading a scene destroys every object of the scene
    /// before.
    /// </summary>
    static void Sounds() =>
        new GameObject("SoundMananger").AddComponent<SoundMananger>().sounds =
            soundNames.Select(n => new Sound { name = n, clip = new AudioClip { name = n } }).ToArray();

    /// <summary>
    /// The parent is set after creation, and the parent setter keeps world position, so a child
    /// made at the origin gets a local offset of minus the parent's position.
    /// </summary>
    static GameObject Make(string name, Transform parent, params Type[] components)
    {
        var made = new GameObject(name, components);
        made.transform.parent = parent;
        return made;
    }

    /// <summary>
    /// A RectTransform makes this a UI object. Objects made inactive are not found by
    /// GameObject.Find until shown, and Status relies on that to skip hidden labels.
    /// </summary>
    static GameObject Ui<T>(string name, Transform parent = null, bool active = true, string text = "")
    {
        GameObject made = Make(name, parent, typeof(RectTransform), typeof(T));
        made.SetActive(active);
        // Only a Text takes the text; Button and Image objects ignore it.
        if (made.GetComponent<Text>() is Text label) label.text = text;
        return made;
    }

    static void Menu()
    {
        Sounds();
        GameObject button = Ui<Button>("startButton");
        // The name startButton is what the command click start finds, by adding Button to the
        // word.
        button.AddComponent<StartButton>().startButton = button.GetComponent<Button>();
    }

    static void Game()
    {
        Sounds();
        var jet = new GameObject("Player", typeof(Rigidbody2D), typeof(BoxCollider2D));
        Make("body", jet.transform);
        Make("fixWing", jet.transform, typeof(TrailRenderer));
        Make("movingWing", jet.transform, typeof(TrailRenderer));
        // With simulated off, the physics step neither moves the character nor counts it as a
        // moving body in collisions.
        Make("character", jet.transform, typeof(Rigidbody2D)).GetComponent<Rigidbody2D>().simulated = false;
        // The children were attached while the jet sat at the origin, so they keep zero offsets
        // and follow it to (0, 7, 0).
        jet.transform.position = new Vector3(0, 7, 0);

        Player player = jet.AddComponent<Player>();
        player.autoSpin = player.autoWater = !manual;
        player.angleText = Make("angleText", null, typeof(TextMesh)).GetComponent<TextMesh>();
        player.debugData = Ui<Text>("debugData");
        player.countDown = Ui<Text>("countDown");
        player.altitudeText = Ui<Text>("altitudeText");
        player.maxAltitudeText = Ui<Text>("maxAltitudeText");
        player.maxAltitudeRecordText = Ui<Text>("maxAltitudeRecordText");
        // These feedback labels start hidden, so Status leaves them out until the game shows them.
        player.backflipText = Ui<Text>("backflipText", null, false);
        player.diveText = Ui<Text>("diveText", null, false);
        player.destructionText = Ui<Text>("destructionText", null, false);
        player.plusText = Ui<Text>("plusText", null, false);
        player.currentSpeedText = Ui<Text>("currentSpeedText", null, true, "1.0X");
        player.recordLine = Make("recordLine", null);
        player.currentLine = Make("currentLine", null);
        player.oops = Ui<Text>("oops", null, false, "Oops!");
        player.tutorial = Ui<Text>("tutorial", null, true, "Hold to dive at the mirrored angle");
        player.greatPlace = Ui<Image>("greatPlace");
        player.howToPlay = Ui<Text>("howToPlay", null, true, "Tap to start");
        player.confetti = Make("confetti", null, typeof(ParticleSystem));
        player.confetti.SetActive(false);
        // Hidden until the game ends; its children stay active themselves but not in the
        // hierarchy, so Find and Status see none of them until then.
        player.gameEndedScreen = Ui<Image>("gameEndedScreen", null, false);
        Transform screen = player.gameEndedScreen.transform;
        Ui<Image>("shade", screen);
        // Child order matters: GetComponentsInChildren yields the score, record and newRecord
        // texts in this order, after the shade image, which has no Text.
        Ui<Text>("score", screen);
        Ui<Text>("record", screen);
        Ui<Text>("newRecord", screen, true, "New record!");
        // Named so that the command click restart finds it.
        player.restartButton = Ui<Button>("restartButton", screen).GetComponent<Button>();

        GameObject panel = Ui<Image>("timmingPanel");
        GameObject bar = Ui<Image>("timmingBar", panel.transform);
        TimmingBar timming = bar.AddComponent<TimmingBar>();
        timming.parent = panel;
        timming.innerCircle = Ui<Image>("innerCircle", panel.transform);
        timming.congratzText = Ui<Text>("congratzText", panel.transform);
        // Six colors, one per timing rating by index, from INSANE! first to MEH! last.
        timming.colors = new[] { new Color(1, 0, 1), new Color(0, 1, 1), Color.green, new Color(1, 1, 0), new Color(1, 0.5f, 0), Color.red };
        timming.particle = Make("timmingParticles", panel.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>();

        // Only the drone is marked destructible.
        Obstacle("drone", true, new Vector3(12, -22, 0));
        Obstacle("airplane", false, new Vector3(53, 26, 0));
        // A 200 by 2 box far below, with no Rigidbody2D; the physics step only checks pairs that
        // have a moving body, so only a simulated body such as the player can touch it.
        GameObject deep = Make("DEEP_BOUNDS", null, typeof(BoxCollider2D));
        deep.transform.position = new Vector3(0, -75, 0);
        deep.GetComponent<BoxCollider2D>().size = new Vector2(200, 2);
    }

    static void Obstacle(string name, bool destructible, Vector3 position)
    {
        GameObject made = Make(name, null, typeof(BoxCollider2D), typeof(SpriteRenderer));
        Make("explosion", made.transform, typeof(ParticleSystem));
        made.transform.position = position;
        // Boxes overlap when their centres are closer than half their summed sizes on both axes;
        // against the player's default 1 by 1 box, that means under 2 across and under 1.5 up.
        made.GetComponent<BoxCollider2D>().size = new Vector2(3, 2);
        made.AddComponent<SpawnableObject>().isDestructible = destructible;
    }
}

public static class Program
{
    static readonly string[] shown =
    {
        "altitudeText", "maxAltitudeText", "maxAltitudeRecordText", "currentSpeedText", "debugData",
        "countDown", "backflipText", "diveText", "destructionText", "plusText", "oops", "congratzText"
    };

    public static void Main(string[] args)
    {
        Scenes.manual = args.Contains("manual");
        Scenes.Register();
        SceneManager.LoadScene(0);

        // One frame before reading any command runs Start on the menu's behaviours; frame counts
        // this first frame.
        Engine.Frame();
        int frame = 1;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A click takes one frame, after which the scene it loads is shown.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int frames = 1;
            // Set for every command: only hold keeps the button down, and it stays down for all N
            // frames; wait and click release it.
            Engine.mouseHeld = words.FirstOrDefault() == "hold";
            // click start and click restart find startButton and restartButton; a hidden or
            // unknown button falls through to the error below.
            if (words.Length == 2 && words[0] == "click" && GameObject.Find(words[1] + "Button") is GameObject button)
            {
                button.GetComponent<Button>().onClick.Invoke();
            }
            else if (words.Length != 2 || !(words[0] == "wait" || Engine.mouseHeld) || !int.TryParse(words[1], out frames))
            {
                Console.WriteLine("cannot do '" + line + "' here: try click start, click restart, wait N or hold N");
                continue;
            }
            // frame keeps the running total of frames played, which the status line shows.
            for (int i = 0; i < frames; i++, frame++) Engine.Frame();
            Console.WriteLine(Status(frame));
        }
    }

    /// <summary>
    /// Builds one line such as "frame 61 | altitude: 7 | maxAltitude: 7 | ...". Each listed label
    /// that is active adds its name with Text removed and its text with line breaks turned into
    /// spaces.
    /// </summary>
    static string Status(int frame)
    {
        var parts = shown.Select(GameObject.Find).Where(o => !(o is null))
            .Select(o => o.name.Replace("Text", "") + ": " + o.GetComponent<Text>().text.Replace('\n', ' '));
        // Found only while active, that is once the game has ended. GetComponentsInChildren also
        // returns texts of hidden children, so the activeSelf filter leaves out any child the game
        // has hidden.
        GameObject screen = GameObject.Find("gameEndedScreen");
        if (!(screen is null))
            parts = parts.Append("game ended: " + string.Join(", ", screen.GetComponentsInChildren<Text>().Where(t => t.gameObject.activeSelf).Select(t => t.text)));
        return string.Join(" | ", parts.Prepend("frame " + frame));
    }
}
