/*
 * Checks that audio near an open rift is reproduced at the mirrored point beyond the other
 * doorway. One-shots appear as RiftEcho sources, and playing loops get RiftEchoLoop copies that
 * move, stop and restart with their source. The crewmate's voice source is moved and later put
 * back. Sources are found by GameObject name through Echoes.
 */
using System.Linq;
using PortalGauntlet;
using UnityEngine;
using Xunit;

// Job 12: sounds and voices near one doorway are heard, muffled, from the other.
public class SoundTests : Level
{
    /// <summary>
    /// All AudioSources in the scene whose GameObject has this name.
    /// </summary>
    static AudioSource[] Echoes(string name) => Object.FindObjectsOfType<AudioSource>().Where(s => s.name == name).ToArray();

    [Fact]
    public void AOneShotBeforeOneDoorwayIsHeardMuffledBeyondTheOther()
    {
        Open();
        Do("goto 0 0 16 0", "sound -2.5 1 0");
        AudioSource echo = Echoes("RiftEcho").Single();
        // The echo sits at the sound's position mapped through the ship-side doorway, with a 7000
        // Hz low-pass cutoff, and plays the Clank clip.
        Near(Rift.ShipSide.Mirror(new Vector3(-2.5f, 1f, 0f)), echo.transform.position);
        Assert.Equal(7000f, echo.GetComponent<AudioLowPassFilter>().cutoffFrequency);
        Assert.Equal("Clank", echo.Sounding.Single().name);

        // From z 23, on the far side of the wall doorway's plane, the same sound gives no echo.
        Do("wait 1", "goto 0 0 23 0", "sound -2.5 1 0");
        Assert.Empty(Echoes("RiftEcho"));
    }

    [Fact]
    public void APlayingLoopIsCopiedWhileItPlaysAndTheRiftIsOpen()
    {
        Open();
        // A looping, fully 3D source with a 30-unit range, placed inside the ship near the frame.
        AudioSource loop = new GameObject("Generator").AddComponent<AudioSource>();
        loop.transform.position = new Vector3(-2.5f, 1f, 0f);
        loop.clip = PortalAudio.Hum;
        loop.loop = true;
        loop.spatialBlend = 1f;
        loop.maxDistance = 30f;
        loop.Play();
        Do("goto 0 0 16 0", "wait 0.5");
        AudioSource copy = Echoes("RiftEchoLoop").Single();
        Assert.True(copy.isPlaying);
        Assert.NotNull(copy.GetComponent<AudioLowPassFilter>());

        // Moving the source one unit moves the copy to the new mirrored point within 0.1 seconds.
        loop.transform.position = new Vector3(-2.5f, 1f, 1f);
        Do("wait 0.1");
        Near(Rift.ShipSide.Mirror(loop.transform.position), copy.transform.position);

        // Stopping removes the copy, playing again brings one back, and closing the rift with a
        // use removes it for good.
        loop.Stop();
        Do("wait 0.1");
        Assert.Empty(Echoes("RiftEchoLoop"));
        loop.Play();
        Do("wait 0.5");
        Assert.Single(Echoes("RiftEchoLoop"));
        Do("wait 1.2", "use", "wait 0.1");
        Assert.Empty(Echoes("RiftEchoLoop"));
    }

    [Fact]
    public void TheCrewmatesVoiceIsMovedToTheFarDoorwayAndPutBack()
    {
        Open();
        Do("walk 4.6");
        // After the player walks through, the crewmate's voice comes from the mirror of the
        // crewmate's head across the wall doorway.
        Transform voice = Game.Crewmate.currentVoiceChatAudioSource.transform;
        Near(Rift.Wall.Mirror(Game.Crewmate.gameplayCamera.transform.position), voice.position);
        // At z 25 the crewmate is beyond the wall doorway, and the voice returns to the crewmate's
        // own head.
        Do("crew 4 0 25");
        Near(Game.Crewmate.gameplayCamera.transform.position, voice.position);

        // Dying while carried through, the voice goes back to the crewmate too.
        Do("crew 4 0 16");
        Near(Rift.Wall.Mirror(Game.Crewmate.gameplayCamera.transform.position), voice.position);
        // Dying alone is enough to put the voice back, with no move needed.
        Game.Crewmate.isPlayerDead = true;
        Do("wait 0.1");
        Near(Game.Crewmate.gameplayCamera.transform.position, voice.position);
    }
}
