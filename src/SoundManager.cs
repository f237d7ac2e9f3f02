/*
 * Keeps a named list of sound clips, gives each its own AudioSource on the manager object in
 * Awake, and plays them by name through a static instance.
 */
using System;
using UnityEngine;


[Serializable]
public class Sound
{
    public string name;
    public AudioClip clip;


    [Range(0f, 1f)]
    public float volume = 1;

    [Range(0.1f, 3f)]
    public float pitch = 1;

    [HideInInspector]
    public AudioSource source;
}

public class SoundMananger : MonoBehaviour
{
    public Sound[] sounds;

    /// <summary>
    /// The first instance is kept; any later one destroys its own GameObject before creating
    /// sources.
    /// </summary>
    public static SoundMananger instance; // ref singleton

    void Awake()
    {
        if(instance == null)
        {
            instance = this;
        }
        else
        {
            Destroy(gameObject);
            return;
        }

        foreach(Sound sound in sounds)
        {
            sound.source = gameObject.AddComponent<AudioSource>();

            sound.source.clip = sound.clip;
            sound.source.volume = sound.volume;
            sound.source.pitch = sound.pitch;
        }
    }

    public void Play(string name, float pitch = 1.0f)
    {
        // Array.Find returns the first Sound with this name, so a duplicate name is never reached.
        Sound sound = Array.Find(sounds, s => s.name == name);
        // Overwrites the stored pitch, so the last call's pitch stays in the Sound.
        sound.pitch = pitch;

        sound.source.pitch = pitch;
        sound.source.loop = false;
        // Each Sound has one source, so playing it again restarts it instead of overlapping.
        sound.source.Play();
    }

    public Sound PlayLoop(string name, float pitch = 1.0f)
    {
        Sound sound = Array.Find(sounds, s => s.name == name);
        sound.pitch = pitch;

        sound.source.pitch = pitch;
        sound.source.loop = true;
        sound.source.Play();

        // The Sound is returned so the caller can stop the looping source.
        return sound;
    }
}
