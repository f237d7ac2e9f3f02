/*
 * Moves an obstacle left at a random speed and wraps it back ahead of the object named "Player"
 * once it is 20 units behind. A destructible one explodes and fades out when the player hits it.
 */
using DG.Tweening;
using UnityEngine;

public class SpawnableObject : MonoBehaviour
{
    public bool isDestructible;

    private GameObject player;
    private float speedX = 1f;
    private float speedY = 1f;
    public float minSpeedX = 1f;
    public float maxSpeedX = 2f;
    public float minSpeedY = 1f;
    public float maxSpeedY = 2f;
    private bool isAlive = true;

    void Start()
    {
        player = GameObject.Find("Player");
        this.initSpeed();
    }

    private void initSpeed()
    {
        // Float Random.Range, so the speed can be anywhere between min and max.
        this.speedX = Random.Range(this.minSpeedX, this.maxSpeedX);
        this.speedY = Random.Range(this.minSpeedY, this.maxSpeedY);
    }

    // Update is called once per frame
    void Update()
    {
        if (!isAlive)
        {
            return;
        }


        transform.Translate(-(Vector3.right * this.speedX * Time.deltaTime));

        // E.g. player at x 0: an object reaching x -20.1 jumps to x 20, keeps its y and gets a new
        // speed.
        if (transform.position.x < player.transform.position.x - 20)
        {
            transform.position = new Vector3(player.transform.position.x + 20, transform.position.y, transform.position.z);
            this.initSpeed();
        }
    }

    private void OnCollisionEnter2D(Collision2D col)
    {
        if (col.collider.name == "Player" && isDestructible)
        {
            // Play aircraft explosion particle system
            GameObject explosion = transform.GetChild(0).gameObject;
            explosion.GetComponent<ParticleSystem>().Play();

            // The collider is turned off so a second hit can't restart the explosion.
            GetComponent<BoxCollider2D>().enabled = false;

            transform.GetComponent<SpriteRenderer>().DOFade(0, 1.5f).OnComplete(
                    () =>
                    {
                        Destroy(gameObject);
                    });
            // Stops movement while the sprite fades out over 1.5 s before the object is destroyed.
            isAlive = false;
        }
    }
}
