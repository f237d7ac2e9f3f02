/*
 * Drives the player's jet, which swims at a set forward speed below a water line and flies as a
 * projectile above it. Mouse holds turn into rotation, and the game scores flips and the angle of
 * each dive. Each Update refreshes the HUD and height records, switches physics between water and
 * air at waterHeigth, and adds up rotation while airborne. On re-entry it calls checkAngle and
 * then checkRotation, which either add to the speed bonus acc or call die. showTrickFeedback
 * animates trick messages and then pulses the speed multiplier. The best height is kept in
 * PlayerPrefs under "maxHeigthRecord".
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Facebook.Unity;
using UnityEngine.UI;
using UnityEngine.SceneManagement;



/// <summary>
/// Expects a Rigidbody2D on this object and at least four children: children 1 and 2 carry
/// TrailRenderers, and child 3 is the character that detaches on death.
/// </summary>
public class Player : MonoBehaviour
{
    private Rigidbody2D rb;
    public TextMesh angleText;
    public GameObject debugData;
    public GameObject countDown;

    /// <summary>
    /// Highest y reached in this run, raised in updateDebugData.
    /// </summary>
    public float maxHeigth;
    /// <summary>
    /// Best height across runs, loaded in Start and saved whenever maxHeigth passes it.
    /// </summary>
    private float maxHeigthRecord;

    public GameObject oops;
    public GameObject altitudeText;
    public GameObject maxAltitudeText;
    public GameObject maxAltitudeRecordText;
    public GameObject recordLine;
    public GameObject currentLine;
    public GameObject backflipText;
    public GameObject diveText;
    public GameObject destructionText;
    public GameObject plusText;
    public GameObject tutorial;

    private float lastRotation;
    /// <summary>
    /// Degrees turned since leaving the water, counting both directions; every 360 counts as one
    /// spin.
    /// </summary>
    private float rotatedAmount;
    
    public bool resetHighscore;
    public bool gameStarted;
    private bool gameEnded;

    public GameObject currentSpeedText;

    public GameObject greatPlace;
    public GameObject howToPlay;

    public Button restartButton;
    public GameObject gameEndedScreen;
    public GameObject confetti;
    private GameObject character;

    /// <summary>
    /// Base forward speed underwater; acc is added to it, and the HUD multiplier is (speed + acc) /
    /// speed.
    /// </summary>
    public float speed = 20.5f;
    public float floatation = 5f;
    public float normalRotationSpeed = 2.5f;
    public float rotationSpeed = 2.5f;
    public float rotationIncrement = 0.5f;
    public float rotationMax = 11f;

    public float perfectAngleDiference = 5f; // angle degrees (+/-) diff to be perfect
    public float perfectAngleSpeedBoost = 1.5f;
    public float okAngleDiference = 15f; // angle degrees (+/-) diff to be ok
    public float okAngleSpeedBoost = 1.2f;
    /// <summary>
    /// A dive whose angle difference is beyond this kills the player in checkAngle.
    /// </summary>
    public float badAngleDiference = 30f; // angle degrees (+/-) diff to be ok(penalty)
    public float backflipSpeedBoost = 2f;
    public float destructionBonus = 1f;

    /// <summary>
    /// In auto-spin mode a press is accepted only below this fraction of the jump's peak, e.g. peak
    /// 40 gives a limit of y 28.
    /// </summary>
    public float rightHeigthRatio = 0.7f;
    public float deathRangeMin = 90f;
    public float deathRangeMax = 220f;

    /// <summary>
    /// Taken off acc once per underwater frame and clamped at 0, so it depends on frame rate, not
    /// time.
    /// </summary>
    public float waterDesaceleration = 0.001f;
    public float waterHeigth = 5.9f;
    private float diveAnimDelay = 1.1f;

    public bool autoWater = true;
    public bool autoSpin = true;
    [HideInInspector]
    public bool autoSpinRightAngle = true; // used internal
    public float lastJumpMaxHeigth;


    public float altitudeAngleRatio = 5; // altitude/ratio will result in + angle hit
    public float maxAngleBonus = 10;
    public float deepnessToStartRotation = 4;
    public float startAngle = 80;
    public float rotationTime = 0.5f;
    public float airGravity = 1;
    /// <summary>
    /// Speed bonus earned from tricks, added to speed underwater; a bad dive resets it to 0.
    /// </summary>
    private float acc;
    [HideInInspector]
    public bool firstDive = true;
    [HideInInspector]
    public bool needShowTutorial = true;
    /// <summary>
    /// Each extra spin in one jump is worth this ratio times the one before it.
    /// </summary>
    public float multipleSpinsDecreaseRatio = 0.1f;


    private bool outOfWater;
    [HideInInspector]
    public float outAngle;
    private Quaternion outRotation;
    /// <summary>
    /// Highest spin count already played as a sound in the current jump.
    /// </summary>
    private int lastSpins;
    private bool playedHighscoreSound;
    private bool madeNewHighscore;
    private bool canAnimSpeedText = true;



    // Start is called before the first frame update
    void Start()
    {
        if (PlayerPrefs.HasKey("maxHeigthRecord")) maxHeigthRecord = PlayerPrefs.GetFloat("maxHeigthRecord");
        else maxHeigthRecord = 0;

        // Only zeroes the record in memory; the next new maximum then overwrites the saved value.
        if (resetHighscore) maxHeigthRecord = 0f;

        restartButton.onClick.AddListener(() =>
        {
            SoundMananger.instance.Play("ButtonPress");
            SceneManager.LoadScene(1);
        });

        // Auto-spin starts play at once under a countdown; otherwise time is frozen on the
        // how-to-play screen until a click in Update.
        if (this.autoSpin)
        {
            StartCoroutine(CountDown(3));
            startGame();
        }
        else
        {
            countDown.SetActive(false);
            greatPlace.SetActive(false);
            howToPlay.SetActive(true);


            // With timeScale 0, physics and WaitForSeconds stop, but Update still runs, so the
            // click check can resume play.
            Time.timeScale = 0f;
        }
    }

    private void startGame()
    {
        Destroy(howToPlay.gameObject);

        gameStarted = true;
        if (autoWater)
        {
            // X is frozen so the jet stays in place horizontally; rotation comes only from direct
            // rb.rotation writes and tweens.
            rb.constraints = RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezeRotation;
        }
    }

    void Awake()
    {
        this.rb = this.GetComponent<Rigidbody2D>();
        // No gravity at start, because underwater movement sets velocity directly.
        this.rb.gravityScale = 0;
        this.rb.rotation = 280;

        this.character = this.transform.GetChild(3).gameObject;
    }

    void Update()
    {
        // First click while paused in manual mode resumes time, starts the countdown and starts
        // the idle up/down rotation loop.
        if (!autoSpin && Time.timeScale == 0 && Input.GetMouseButton(0))
        {
            Time.timeScale = 1;

            howToPlay.SetActive(false);
            countDown.SetActive(true);

            StartCoroutine(CountDown(3));
            StartCoroutine(RotateJetUp());

            Destroy(howToPlay.gameObject);
        }

        this.updateDebugData();


        altitudeText.GetComponent<Text>().text = "" + (int)transform.position.y;
        maxAltitudeText.GetComponent<Text>().text = "" + (int)maxHeigth;
        maxAltitudeRecordText.GetComponent<Text>().text = "" + (int)maxHeigthRecord;
        recordLine.transform.position = new Vector3(transform.position.x, maxHeigthRecord, 0);
        currentLine.transform.position = new Vector3(transform.position.x, maxHeigth, 0);

        currentLine.SetActive(gameStarted);
        recordLine.SetActive(gameStarted);

        // Hides the current-height line once it reaches or passes the record line.
        if (maxHeigthRecord <= maxHeigth) currentLine.SetActive(false);

        // The highscore sound waits until the jet starts falling after a new record, and
        // playedHighscoreSound keeps it to once per run.
        if(madeNewHighscore)
        {
            if(rb.velocity.y < 0)
            {
                if(!playedHighscoreSound)
                {
                    SoundMananger.instance.Play("Highscore");
                }

                madeNewHighscore = false;
                playedHighscoreSound = true;
            }
        }



        GameObject fixWing = transform.GetChild(1).gameObject;
        GameObject movingWing = transform.GetChild(2).gameObject;

        fixWing.GetComponent<TrailRenderer>().emitting = outOfWater;
        movingWing.GetComponent<TrailRenderer>().emitting = !outOfWater;

        if (transform.position.y > waterHeigth)
        {
            this.rb.gravityScale = this.airGravity;
            this.rb.drag = 0;

            // First airborne frame: captures the exit angle and seeds the rotation count.
            if (!outOfWater)
            {
                if (firstDive)
                {
                    outAngle = 80;
                }
                else
                {
                    outAngle = transform.localEulerAngles.z;
                }

                firstDive = false;

                outRotation = this.transform.localRotation;


                lastRotation = rb.rotation;
                // Counting starts at twice the exit angle, e.g. outAngle 80 gives 160, so 200 more
                // degrees finish the first spin.
                rotatedAmount = outAngle * 2;
            }

            rotatedAmount += Mathf.Abs(rb.rotation - lastRotation);
            lastRotation = rb.rotation;
            // E.g. rotatedAmount 800 gives 2 spins, which plays the sound at pitch 0.9 + 0.2 =
            // 1.1.
            int numSpins = (int)(rotatedAmount / 360);
            if (numSpins > 0 && numSpins > lastSpins)
            {
                SoundMananger.instance.Play("Backflip", 0.9f + (0.1f * numSpins));
                lastSpins = numSpins;
            }

            outOfWater = true;
        }
        else
        {
            // First underwater frame after being airborne.
            if(outOfWater) // just entered
            {
                autoSpinRightAngle = false;

                if (gameStarted)
                {
                    // If checkAngle kills the player, the rest of this frame is skipped, including
                    // the velocity update.
                    if (this.checkAngle()) return;


                    this.checkRotation();

                    SoundMananger.instance.Play("EnterWater");

                    lastSpins = 0;
                }

                if (gameStarted && autoSpin)
                {
                    // E.g. maxHeigth 30 with ratio 5 gives 6, capped at maxAngleBonus 10.
                    float acAngle = Mathf.Min(maxHeigth / altitudeAngleRatio, maxAngleBonus);
                    float angle = 360 - transform.localEulerAngles.z;

                    // Adding 360 - z cancels the current angle, so the jet ends at startAngle +
                    // acAngle; z 300 rotates by 146 to 86 degrees, after a delay of
                    // deepnessToStartRotation seconds.
                    this.transform
                        .DORotate(new Vector3(0, 0, angle + startAngle + acAngle), rotationTime, RotateMode.FastBeyond360)
                        .SetRelative(true)
                        .SetEase(Ease.Linear)
                        .SetDelay(deepnessToStartRotation);
                }

                // Reset so the next jump's peak is measured from scratch.
                lastJumpMaxHeigth = 0;
            }

            outOfWater = false;


            this.rb.gravityScale = 0;
            this.rb.drag = 1;

            float newSpeed = speed + acc;
            if (!gameStarted) newSpeed = 10f;

            // Underwater velocity is set each frame rather than simulated: floatation along local
            // up plus speed along local right.
            this.rb.velocity = transform.up * floatation + transform.right * newSpeed;
            this.acc = Mathf.Max(0, acc - waterDesaceleration);
        }

        // Input does nothing until the game starts or after it ends.
        if (!gameStarted || gameEnded) return;

        if (autoWater)
        {
            if (outOfWater)
            {
                if (autoSpin) /// Auto dive, the player holds the mouse after the water spin starts
                {
                    if (Input.GetMouseButton(0) && !autoSpinRightAngle)
                    {
                        // While the tutorial is still needed, a press counts only when the
                        // tutorial prompt is visible.
                        if (!needShowTutorial || tutorial.activeSelf)
                        {
                            // Accepted once the jet has dropped below 70% of this jump's peak, or
                            // early in a run (best height under 50, or under 70 and falling).
                            if (transform.position.y < lastJumpMaxHeigth * rightHeigthRatio || maxHeigth < 50 || (maxHeigth < 70 && rb.velocity.y < 0))
                            {


                                autoSpinRightAngle = true;



                                Quaternion angle = this.getInAngle();
                                // Uses the same mirrored-angle difference as checkAngle, so this
                                // warns of the coming dive result.
                                float diff = Mathf.Abs(angle.eulerAngles.z - outAngle);

                                // A poor angle still locks the spin, but it marks the screen red,
                                // shows "oops" and gives no rotation speed-up.
                                if (diff >= okAngleDiference)
                                {
                                    greatPlace.GetComponent<Image>().color = Color.red;

                                    oops.SetActive(true);
                                }
                                else
                                {
                                    // Each good press speeds up later spins, e.g. 2.5, 3.0 and so
                                    // on up to the cap of 11.
                                    this.rotationSpeed = Mathf.Min(rotationSpeed + rotationIncrement, rotationMax);

                                    if (needShowTutorial)
                                    {

                                        Time.timeScale = 1;
                                        tutorial.SetActive(false);
                                        this.rb.rotation = 269f;
                                    }

                                    needShowTutorial = false;
                                }
                            }
                        }

                    }

                    // The jet keeps spinning each frame until a press is accepted.
                    if (!autoSpinRightAngle)
                    {
                        this.rb.rotation += rotationSpeed;
                    }




                }
                else if (Input.GetMouseButton(0)) /// Normal constant dive
                {

                    this.rb.rotation += rotationSpeed;


                }
            }

        }
        else if (Input.GetMouseButton(0))
        {
            this.rb.rotation += normalRotationSpeed;


        }
    }

    /// <summary>
    /// Recursive coroutine: shows each number, pulses it, waits 0.5 s and calls itself with count -
    /// 1; at 0 it shows "GO!" and sets gameStarted when the tween ends.
    /// </summary>
    private IEnumerator CountDown(int count)
    {
        if (count > 0)
        {
            SoundMananger.instance.Play("ButtonPress", 2);

            countDown.GetComponent<Text>().text = "" + count;


            // Grows for 0.25 s and shrinks back, 0.5 s in total, to match the wait below.
            countDown.transform.DOScale(new Vector3(4f, 4f, 4f), 0.25f)
                .SetLoops(2,LoopType.Yoyo);


            yield return new WaitForSeconds(0.5f);

            StartCoroutine(CountDown(count - 1));
        }
        else
        {
            countDown.GetComponent<Text>().text = "GO!";
            countDown.transform.DOScale(new Vector3(4f, 4f, 4f), 0.5f).SetLoops(2, LoopType.Yoyo).OnComplete(
                () =>
                {
                    countDown.SetActive(false);
                    this.gameStarted = true;
                });
        }
    }

    /// <summary>
    /// Idle loop before play: checks every 0.1 s until y &lt; 4, then tilts to 80 degrees and hands
    /// over to RotateJetDown; it stops once gameStarted is true.
    /// </summary>
    private IEnumerator RotateJetUp()
    {
        if (gameStarted)
        {
            yield return new WaitForSeconds(0f);
        }
        else
        {
            yield return new WaitForSeconds(0.1f);

            if (transform.position.y < 4)
            {
                transform.DORotate(new Vector3(0, 0, 80), 0.5f).OnComplete(
                () =>
                {
                    if(!gameStarted)
                    {
                        StartCoroutine(RotateJetDown());
                    }
                });
            }
            else
            {
                StartCoroutine(RotateJetUp());
            }
        }
    }

    private IEnumerator RotateJetDown()
    {
        if (gameStarted)
        {
            yield return new WaitForSeconds(0f);
        }
        else
        {
            yield return new WaitForSeconds(0.1f);

            if (!gameStarted)
            {
                if (transform.position.y > 8)
                {
                    // Two chained tweens: to 150 degrees over 0.25 s, then to 280 starting just
                    // after, and then back to RotateJetUp.
                    transform.DORotate(new Vector3(0, 0, 150), 0.25f).SetEase(Ease.Linear);

                    transform.DORotate(new Vector3(0, 0, 280), 0.25f).SetDelay(0.251f).SetEase(Ease.Linear).OnComplete(
                    () =>
                    {
                        StartCoroutine(RotateJetUp());
                    });
                }
                else
                {
                    StartCoroutine(RotateJetDown());
                }
            }
        }
    }

    private void checkRotation()
    {
        int spins = (int)(rotatedAmount / 360);

        if (spins > 0)
        {

            float bonus = 0f;
            for (int i = 0; i < spins; i++)
            {
                // E.g. 3 spins with boost 2 and ratio 0.1 add 2 + 0.2 + 0.02 = 2.22 to acc.
                bonus += backflipSpeedBoost * (float)System.Math.Pow(this.multipleSpinsDecreaseRatio, i);
            }

            acc += bonus;

            this.showTrickFeedback("Backflip x" + spins, backflipText, Color.green);
        }

        if (spins >= 8)
        {
            SoundMananger.instance.Play("BigClaps");
        }
        else if (spins >= 5)
        {
            SoundMananger.instance.Play("MediumClaps");
        }
        else if (spins >= 2)
        {
            SoundMananger.instance.Play("SmallClaps");
        }
    }

    /// <summary>
    /// Fades the text in over 0.4 s, waits 1 s, moves it toward the speed text while shrinking it,
    /// then hides it and restores its position and scale.
    /// </summary>
    private void showTrickFeedback(string text, GameObject textfield, Color color)
    {
        Vector3 initPos = textfield.transform.position;

        textfield.SetActive(true);
        textfield.GetComponent<Text>().color = color;
        // A zero-length fade sets alpha to 0 at once, so the fade-in starts from invisible.
        textfield.GetComponent<Text>().DOFade(0, 0);

        textfield.GetComponent<Text>().text = text;
        textfield.GetComponent<Text>().DOFade(1, 0.4f)
            .OnComplete(
            () =>
            {
                textfield.GetComponent<RectTransform>().DOMove(new Vector2(currentSpeedText.transform.position.x, currentSpeedText.transform.position.y), 0.5f).SetDelay(1);
                textfield.GetComponent<RectTransform>().DOScale(new Vector3(0, 0, 0), 0.6f).SetDelay(1)
                    .OnComplete(
                    () =>
                    {
                        textfield.SetActive(false);

                        // Pulses the multiplier only when the speed text is at rest;
                        // canAnimSpeedText blocks overlapping pulses. E.g. speed 20.5 and acc 2.22
                        // show "1.1X".
                        if (currentSpeedText.transform.localScale.x == 1f && canAnimSpeedText)
                        {
                            canAnimSpeedText = false;


                            currentSpeedText.GetComponent<Text>().text = ((speed + acc) / speed).ToString("0.0") + "X";
                            currentSpeedText.transform.DOScale(1.2f, 0.3f).SetEase(Ease.InOutElastic).SetLoops(2, LoopType.Yoyo);
                            currentSpeedText.GetComponent<Text>().DOColor(color, 0.5f).SetEase(Ease.InOutElastic).SetLoops(2, LoopType.Yoyo).OnComplete(
                                    () =>
                                    {
                                        canAnimSpeedText = true;
                                    });
                        }


                        textfield.transform.position = initPos;
                        textfield.transform.localScale = new Vector2(1f, 1f);
                    });
            });

        // When both backflip and dive texts are showing, adds a "+" between them; plusText being
        // active stops this from recursing again.
        if(backflipText.gameObject.activeInHierarchy && diveText.gameObject.activeInHierarchy && !plusText.gameObject.activeInHierarchy)
        {
            showTrickFeedback("+", plusText, color);
        }
    }

    private void updateDebugData()
    {
        angleText.text = "" + transform.localEulerAngles.z.ToString("F");
        Quaternion matchingInAngle = new Quaternion(outRotation.x, -outRotation.y, -outRotation.z, outRotation.w);


        // Also keeps the run and jump peaks, saving the record to PlayerPrefs on every frame that
        // sets a new one.
        if (transform.position.y > maxHeigth)
        {
            maxHeigth = transform.position.y;

            if (maxHeigth > maxHeigthRecord)
            {
                maxHeigthRecord = maxHeigth;
                PlayerPrefs.SetFloat("maxHeigthRecord", maxHeigthRecord);
                PlayerPrefs.Save();
                madeNewHighscore = true;
            }

            
        }

        if (transform.position.y > lastJumpMaxHeigth)
        {
            lastJumpMaxHeigth = transform.position.y;
        }

        this.debugData.GetComponent<Text>().text =
            "Speed: " + this.speed +
            "\nIn Angle: " + matchingInAngle.eulerAngles.z.ToString("F") +
            "\nAcc Bonus: " + acc +
            "\nCur Height: " + this.transform.position.y.ToString("F") +
            "\nMax Height: " + maxHeigth.ToString("F");
    }

    /// <summary>
    /// Returns true when the player died, so Update stops that frame.
    /// </summary>
    private bool checkAngle()
    {
        Quaternion inAngle = this.getInAngle();

        // An entry after the game has ended, or with a z angle between deathRangeMin and
        // deathRangeMax, 90 to 220 by default, is fatal whatever the exit angle.
        if (gameEnded || transform.localEulerAngles.z >= this.deathRangeMin && transform.localEulerAngles.z <= this.deathRangeMax)
        {
            this.die();

            return true;
        }

        // E.g. outAngle 80: a difference of 5 is a perfect dive (+1.5), 12 is ok (+1.2), 25 is bad
        // (acc reset to 0), and 40 is fatal.
        float diff = Mathf.Abs(inAngle.eulerAngles.z - outAngle);

        if (diff <= this.perfectAngleDiference)
        {
            showTrickFeedback("Perfect Dive", diveText, Color.green);
            acc += this.perfectAngleSpeedBoost;
        }
        else if (diff <= this.okAngleDiference)
        {
            acc += this.okAngleSpeedBoost;
        }
        else if (diff <= this.badAngleDiference)
        {
            showTrickFeedback("Bad Dive", diveText, Color.red);
            acc = 0;
        }
        else
        {
            this.die();

            return true;
        }

        return false;
    }

    private void die()
    {
        // Effects here run once per run; the gravity and drag changes below apply on every call.
        if (!gameEnded)
        {
            SoundMananger.instance.Play("Death");


            // Logs the run's height as an app event through the FB SDK, and the record too if this
            // run set one.
            FB.LogAppEvent("Score", maxHeigth, null);

            if(playedHighscoreSound)
            {
                FB.LogAppEvent("Best Score", maxHeigthRecord, null);
            }

            

            gameEndedScreen.SetActive(true);
            gameEndedScreen.transform.GetChild(0).GetComponent<Image>().DOFade(0.8f, 0.5f);




            // Needs at least three Text children in hierarchy order: score, record, and the
            // new-record label.
            Text[] texts = gameEndedScreen.GetComponentsInChildren<Text>();

            texts[0].text = "" + (int)maxHeigth;
            texts[1].text = "" + (int)maxHeigthRecord;
            // True whenever this run set the record, because updateDebugData raises the record
            // together with maxHeigth.
            if(maxHeigth >= maxHeigthRecord)
            {
                texts[2].gameObject.SetActive(true);
                confetti.SetActive(true);
            }
            else
            {
                texts[2].gameObject.SetActive(false);
                confetti.SetActive(false);
            }

            gameEnded = true;

            // Detaches the character and turns on its physics so it falls away from the jet, which
            // drifts right.
            character.transform.parent = null;
            character.GetComponent<Rigidbody2D>().simulated = true;
            rb.velocity = transform.right * 4;
        }

        if (transform.position.y <= waterHeigth)
        {
            character.GetComponent<Rigidbody2D>().drag = 10f;
        }


        this.rb.gravityScale = 0;
    }

    /// <summary>
    /// Negating the y and z parts inverts a rotation about z, so z becomes 360 - z; an entry at z
    /// 280 reads as 80 and matches an exit at 80.
    /// </summary>
    public Quaternion getInAngle()
    {
        return new Quaternion(
            transform.localRotation.x,
            -transform.localRotation.y,
            -transform.localRotation.z,
            transform.localRotation.w);
    }

    private void OnCollisionEnter2D(Collision2D col)
    {
        // Colliders are told apart by name: "airplane" kills, "DEEP_BOUNDS" is ignored, and
        // anything else earns destructionBonus.
        if (col.collider.name == "airplane")
        {
            die();
        }
        else if(col.collider.name != "DEEP_BOUNDS")
        {
            this.acc += this.destructionBonus;
            SoundMananger.instance.Play("HitDrone");

            showTrickFeedback("Destruction x1", destructionText, Color.green);
        }
    }
}
