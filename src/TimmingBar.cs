/*
 * Grades how closely the player's landing matches a draining timer ring, using DOTween on a Unity
 * UI Image. When the player starts falling and its in-angle is within perfectAngleDiference of
 * outAngle, doStart drains the ring's fill from 1 to 0. When vertical velocity stops being
 * negative, stopTween freezes the fill and maps the remaining amount to a rating, a color and a
 * feedback animation. The isGoingDown flag makes each descent start one timing and end one
 * grading.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class TimmingBar : MonoBehaviour {
	public float okPercent = 0.30f;
	public float goodPercent = 0.20f;
	public float greatPercent = 0.15f;
	public float perfectPercent = 0.10f;
	public float insanePercent = 0.05f;

	private Color initColor;
	public GameObject innerCircle;

	private bool started;
	private float elapsedTime;

	private int currentStage = 4;

	public GameObject parent;
	public GameObject congratzText;
	public Color[] colors;
	public int[] goldRewards;
	public ParticleSystem particle;

	public float firstFloorExplosionTime = 3.90f;
	public float speedIncrementRatio = 0.01f;

	public float minSpeedLimit = 0.5f;

	public GameObject player;


	void Start()
	{
		initColor = GetComponent<Image> ().color;
		// The inner circle's fill is set to greatPercent, so it marks the GREAT threshold against
		// the outer ring.
		innerCircle.GetComponent<Image> ().fillAmount = greatPercent;
		congratzText.SetActive (false);
		player = GameObject.Find ("Player");
	}

	public void doStart(){
		innerCircle.GetComponent<Image> ().fillAmount = greatPercent;
		GetComponent<Image> ().fillAmount = 1;
		GetComponent<Image> ().color = initColor;
		congratzText.SetActive (false);
		float totalTime = 2.01f;
		// Fill drains linearly from 1 to 0 in 2.01 seconds, and the fill left when stopTween runs
		// is what gets graded.
		GetComponent<Image> ().DOFillAmount (0, totalTime).SetEase(Ease.Linear);
		GetComponent<Image> ().DOColor (Color.green, totalTime);
		innerCircle.SetActive (true);
	}

	private bool canPlay = true;

	private bool isGoingDown;

	void Update()
	{
		if (!player.GetComponent<Player> ().gameStarted)
			return;

		// Once the draining fill drops below greatPercent the marker is hidden, and stopTween
		// shows it again.
		if (getCurrentFill () < greatPercent) {
			innerCircle.SetActive (false);
		}


		if (player.GetComponent<Rigidbody2D>().velocity.y < 0)
		{
			Debug.Log (player.GetComponent<Rigidbody2D> ().rotation);
			// This flag makes doStart run once per descent, and only when the angle difference is
			// small enough.
			if (!isGoingDown) {
				var inAngle = player.GetComponent<Player> ().getInAngle ();
				var dif = Mathf.Abs (inAngle.eulerAngles.z - player.GetComponent<Player> ().outAngle);

				if (dif <= player.GetComponent<Player> ().perfectAngleDiference) {
					doStart ();
					isGoingDown = true;
				}	
			}

		} else {
			// Any non-negative vertical velocity after a started descent ends the timing and
			// grades it.
			if (isGoingDown) {
				stopTween ();
				isGoingDown = false;
			}
		}
	}

	public void setCurrentStage(int stage){
		this.currentStage = stage;
	}

	public float getTotalTime(){
		// Returns firstFloorExplosionTime, but never less than minSpeedLimit, which gives 3.90
		// with the defaults.
		return Mathf.Max (firstFloorExplosionTime - (0 * speedIncrementRatio), minSpeedLimit);
	}

	public void stopTween()
	{
		innerCircle.SetActive (true);
		innerCircle.GetComponent<Image> ().DOFade (0, 0.010f);
		// Killing the tweens freezes the fill, so the checks below read where it stopped.
		GetComponent<Image> ().DOKill ();

		Text congratz = congratzText.GetComponent<Text> ();
		congratzText.SetActive (true);

		// Checks run from the tightest threshold outward, and the first match wins. reward doubles
		// as the colors index, 0 for INSANE up to 5 for MEH, so colors needs six entries. For
		// example, a fill of 0.12 fails 0.05 and 0.10 but passes 0.15, giving GREAT and index 2.
		int reward = 5;
		if (isInsane ()) {
			congratz.GetComponentInChildren<Text> ().text="INSANE!";
			reward = 0;
			particle.Emit (10);
		}else if (isPerfect ()) {
			reward = 1;
			congratz.GetComponentInChildren<Text> ().text="PERFECT!";
		}else if (isGreat ()) {
			reward = 2;
			congratz.GetComponentInChildren<Text> ().text="GREAT!";
		}else if (isGood ()) {
			reward = 3;
			congratz.GetComponentInChildren<Text> ().text="GOOD!";
		}else if (isOk ()) {
			reward = 4;
			congratz.GetComponentInChildren<Text> ().text="OK!";
		}else
			congratz.GetComponentInChildren<Text> ().text="MEH!";


		var color = colors [reward];
		// The three-argument constructor sets alpha to 1, dropping any transparency from the
		// palette entry.
		var c = new Color (color.r, color.g, color.b);
			
		congratz.color = c;
		GetComponent<Image> ().color = c;



		// Indices 3 to 5 only restore the marker. Indices 0 to 2 copy the remaining fill onto the
		// inner circle, refill and fade out the outer ring, and pulse the parent to 1.4 times its
		// scale and back.
		if (reward >= 3) {
			innerCircle.GetComponent<Image> ().DOFade(1, 0.01f);
		}else {
			
			var currentFillAmount = GetComponent<Image> ().fillAmount;
			innerCircle.GetComponent<Image> ().fillAmount = currentFillAmount;
			GetComponent<Image> ().fillAmount = 1;

			innerCircle.GetComponent<Image> ().DOFade (1, 0.21f).SetDelay(0.21f);
			GetComponent<Image> ().DOFade (0, 1f);
			parent.transform.DOScale (new Vector3(parent.transform.localScale.x*1.4f, parent.transform.localScale.x*1.4f,1), 0.21f).SetLoops(2, LoopType.Yoyo);
		}

	}




	public float getCurrentFill()
	{
		return GetComponent<Image> ().fillAmount;
	}

	/// <summary>
	/// Each predicate compares the outer fill with its own threshold, so they overlap: a fill that
	/// passes isInsane also passes every wider check.
	/// </summary>
	public bool isOk()
	{
		return getCurrentFill() <= okPercent;
	}

	public bool isGood()
	{
		return getCurrentFill() <= goodPercent;
	}

	public bool isGreat()
	{
		return getCurrentFill() <= greatPercent;
	}

	public bool isPerfect()
	{
		return getCurrentFill() <= perfectPercent;
	}

	public bool isInsane()
	{
		return getCurrentFill() <= insanePercent;
	}
}
