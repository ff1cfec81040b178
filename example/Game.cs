// The start: the host's part. BepInEx loads the plug-ins, the game builds one level, and the
// player's commands are read one a line and run frame by frame; what the game shows is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using PortalGauntlet;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

/// <summary>
/// Runs a headless game with the PortalGauntlet plug-in: Start builds a fresh level from plain game
/// objects and colliders, and each text command from Main or Run acts on that level and then
/// advances the engine in fixed 0.02 s frames. The first Build also wraps the console, starts the
/// chainloader and hooks HDRP rendering. Later builds first let a landed ship leave, then reload
/// every plug-in's config and build the level anew. Frame recomputes the players' ship-room flags
/// before each step, while Place sets the facility flags wherever the code moves someone. Status
/// prints a snapshot of ship, player, items, rifts, monsters and sounds.
/// </summary>
public static class Game
{
    /// <summary>
    /// Fixed step handed to Engine.Step each frame; Frames(1) gives 1 / 0.02 = 50 frames.
    /// </summary>
    public const float FrameTime = 0.02f;
    /// <summary>
    /// Metres per second for Walk, so one frame moves 4 × 0.02 = 0.08 m.
    /// </summary>
    public const float WalkSpeed = 4f;

    // Every line printed since the start, for whoever drives the game from code.
    public static readonly List<string> Printed = new List<string>();
    /// <summary>
    /// The host player that most commands act on, set again by each BuildLevel.
    /// </summary>
    public static PlayerControllerB Player;
    /// <summary>
    /// The second player, owned by client 1, carrying a looping voice; the crew command moves it.
    /// </summary>
    public static PlayerControllerB Crewmate;
    public static Terminal Terminal;
    public static StartOfRound Round => StartOfRound.Instance;

    // The facility inside counts as inside the factory.
    public static readonly Bounds FacilityInside = new Bounds(new Vector3(0f, -45.5f, 60f), new Vector3(30f, 11f, 30f));

    /// <summary>
    /// Counts Start calls so each new game gets its own save name.
    /// </summary>
    static int _games;
    /// <summary>
    /// Save name handed to the level's GameNetworkManager; Build(true) loads it, Build(false)
    /// deletes it.
    /// </summary>
    static string _saveFile;

    public static void Main()
    {
        Start();
        string line;
        // Reads until standard input ends; each line runs to completion, its frames included,
        // before the next is read.
        while ((line = Console.ReadLine()) != null)
        {
            Run(line);
        }
    }

    // Loads the plug-ins the first time, then builds a new game's level (a fresh save file).
    public static void Start()
    {
        // The prefix increment makes the first game LCSaveFile1; load keeps using this name until
        // the next Start.
        _saveFile = "LCSaveFile" + ++_games;
        Build(false);
    }

    // A level built from scratch, replacing the one before; the plug-ins and their templates stay.
    static void Build(bool load)
    {
        // ManagerObject is null only before the first chainloader start, so the tee, plug-in
        // loading and render hook happen once per process.
        if (Chainloader.ManagerObject == null)
        {
            // The tee wraps Console.Out before the chainloader logs, so plug-in log lines reach
            // Printed too.
            Console.SetOut(new Tee(Console.Out));
            Chainloader.Start(typeof(StartOfRound).Assembly, typeof(PortalGauntlet.Plugin).Assembly);
            // The game renders through HDRP every frame.
            Engine.Render += new HDRenderPipeline().RenderFrame;
        }
        else
        {
            // A ship on the moon leaves first, closing what was open; then the old level goes, and
            // the config is read again.
            if (Round.shipHasLanded)
            {
                Round.ShipLeave();
                // One frame is stepped so the leave runs before the old level is replaced.
                Engine.Step(FrameTime);
            }
            foreach (BepInEx.PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                // Bound entries pick up any edits made to the .cfg files since the last build.
                plugin.Instance.Config.Reload();
            }
        }
        Engine.LoadLevel();
        BuildLevel();
        if (load)
        {
            // Loading needs the GameNetworkManager that BuildLevel has just created.
            GameNetworkManager.Instance.LoadGame();
        }
        else
        {
            // A new game starts with no save under its fresh name.
            ES3.DeleteFile(_saveFile);
        }
        // One frame sets the ship-room flags before the first command.
        Frame();
    }

    static void BuildLevel()
    {
        New("NetworkManager").AddComponent<NetworkManager>();
        // The save name links SaveGame and LoadGame to this game's file.
        New("GameNetworkManager").AddComponent<GameNetworkManager>().currentSaveFileName = _saveFile;
        StartOfRound round = New("StartOfRound").AddComponent<StartOfRound>();
        New("RoundManager").AddComponent<RoundManager>();
        New("HUDManager").AddComponent<HUDManager>();
        New("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();

        // The ship: elevator at the origin, deck at y 0, room x -4..4, z -6..6, 4 m high, door in the front wall.
        Transform ship = New("HangarShip").transform;
        round.elevatorTransform = ship;
        round.middleOfShipNode = New("MiddleOfShip", ship).transform;
        Box("ShipFloor", ship, 0f, -0.1f, 0f, 8f, 0.2f, 12f);
        Box("ShipRoof", ship, 0f, 4.1f, 0f, 8f, 0.2f, 12f);
        Box("ShipWallLeft", ship, -4.1f, 2f, 0f, 0.2f, 4f, 12f);
        Box("ShipWallRight", ship, 4.1f, 2f, 0f, 0.2f, 4f, 12f);
        Box("ShipWallBack", ship, 0f, 2f, -6.1f, 8f, 4f, 0.2f);
        // The front wall is split around a 2 m doorway: the halves span x -4..-1 and 1..4, and the
        // lintel fills y 2.5..4 above a 2.5 m opening.
        Box("ShipWallFrontL", ship, -2.5f, 2f, 6.1f, 3f, 4f, 0.2f);
        Box("ShipWallFrontR", ship, 2.5f, 2f, 6.1f, 3f, 4f, 0.2f);
        Box("ShipDoorLintel", ship, 0f, 3.25f, 6.1f, 2f, 1.5f, 0.2f);
        // Layer 0 rather than the walls' 8; the trigger spans x -4..4, y -0.5..4, z -6..6, the
        // volume InShipRoom tests.
        BoxCollider room = Box("ShipInnerRoomBounds", ship, 0f, 1.75f, 0f, 8f, 4.5f, 12f, 0).GetComponent<BoxCollider>();
        room.isTrigger = true;
        round.shipInnerRoomBounds = room;

        // The terminal and the charging station against the left wall, facing into the room, wall between them.
        GameObject terminal = Box("Terminal", ship, -3.7f, 1f, 2.5f, 0.6f, 2f, 1f, 0);
        terminal.AddComponent<TMP_InputField>();
        Terminal = terminal.AddComponent<Terminal>();
        GameObject charger = Box("ChargeStation", ship, -3.7f, 1.5f, -2.5f, 0.4f, 0.8f, 0.6f, 0);
        charger.AddComponent<InteractTrigger>().hoverTip = "Charge item : [E]";
        charger.AddComponent<ItemCharger>();

        // Three monitors on the back wall, each fed by its camera.
        round.securityCameraScreen = Monitor("SecurityMonitor", ship, -1.5f, new Vector3(0f, 5f, 8f), 15f);
        round.insideCameraScreen = Monitor("InsideMonitor", ship, 0f, new Vector3(0f, -47f, 50f), 0f);
        round.mapScreen = Monitor("MapMonitor", ship, 1.5f, new Vector3(0f, 60f, 0f), 90f);

        // The moon: ground at y 0, the facility's flat front wall 20 m ahead of the ship, the dropship's spot, a crate too small for a rift.
        Box("Ground", null, 0f, -0.5f, 0f, 200f, 1f, 200f);
        // Layer 11 sets the flat facility walls apart from the Room layer 8; its face toward the
        // ship is at z 20.
        Box("FacilityFrontWall", null, 0f, 3f, 20.5f, 12f, 6f, 1f, 11);
        New("ItemDropship", null, new Vector3(8f, 0f, 12f)).AddComponent<ItemDropship>();
        Box("Crate", null, -8f, 0.5f, 15f, 1f, 1f, 1f);

        // The facility inside, 50 m down: a floor and a flat wall.
        Box("FacilityFloor", null, 0f, -50.5f, 60f, 30f, 1f, 30f);
        // Its face is at z 75, the far edge of the facility floor, which runs z 45..75.
        Box("FacilityInsideWall", null, 0f, -47f, 75.5f, 12f, 6f, 1f, 11);

        // Sky, weather and fog.
        round.blackSkyVolume = New("BlackSkyVolume").AddComponent<Volume>();
        TimeOfDay time = New("TimeOfDay").AddComponent<TimeOfDay>();
        time.currentLevelWeather = LevelWeatherType.Rainy;
        time.effects = new[] { new WeatherEffect { name = "rainy", effectObject = New("RainParticleContainer", time.transform), effectEnabled = true } };
        time.foggyWeather = New("FoggyWeather", time.transform).AddComponent<LocalVolumetricFog>();

        // The host in the ship, and a crewmate (another client's player, talking) outside.
        Player = MakePlayer("Host", new Vector3(0f, 0f, -2f), 0f, true);
        // Yaw 180 faces the crewmate along -z, back toward the ship.
        Crewmate = MakePlayer("Crewmate", new Vector3(4f, 0f, 16f), 180f, false);
        // Frame loops over this array, so both players get their ship-room flags each step.
        round.allPlayerScripts = new[] { Player, Crewmate };
        // Both start at y 0, outside the facility box, so Place sets isInsideFactory to false.
        Place(Player);
        Place(Crewmate);
        round.localPlayerController = Player;
        // Only the host's camera has an AudioListener, added in MakePlayer.
        round.audioListener = Player.gameplayCamera.GetComponent<AudioListener>();
    }

    static GameObject New(string name, Transform parent = null, Vector3 local = default)
    {
        GameObject go = new GameObject(name);
        // Passing false keeps local values, so the localPosition set next is relative to the
        // parent, or to the world when the parent is null.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    // A wall, floor or roof: a box collider on a layer of the level's mask 2305 (Room by default).
    static GameObject Box(string name, Transform parent, float x, float y, float z, float width, float height, float depth, int layer = 8)
    {
        GameObject go = New(name, parent, new Vector3(x, y, z));
        go.layer = layer;
        // The size gives full extents centred on the position: the ship floor at y -0.1 with
        // height 0.2 fills y -0.2..0 under the deck.
        go.AddComponent<BoxCollider>().size = new Vector3(width, height, depth);
        return go;
    }

    static ManualCameraRenderer Monitor(string name, Transform ship, float x, Vector3 cameraAt, float pitch)
    {
        // Screens hang at y 2.5, 0.05 m in front of the back wall's inner face at z -6, 1.5 m
        // apart.
        GameObject screen = New(name, ship, new Vector3(x, 2.5f, -5.95f));
        screen.AddComponent<MeshFilter>();
        MeshRenderer mesh = screen.AddComponent<MeshRenderer>();
        Camera cam = New(name + "Camera", null, cameraAt).AddComponent<Camera>();
        cam.transform.rotation = Quaternion.Euler(pitch, 0f, 0f);
        // A disabled camera draws nothing on its own; ManualCameraRenderer receives it as cam.
        cam.enabled = false;
        cam.targetTexture = new RenderTexture(256, 256, 24);
        Material feed = new Material(Shader.Find("HDRP/Unlit")) { name = name + "Screen" };
        // _UnlitColorMap is the HDRP Unlit shader's colour texture, so the screen shows the
        // camera's render target.
        feed.SetTexture("_UnlitColorMap", cam.targetTexture);
        mesh.sharedMaterial = feed;
        ManualCameraRenderer monitor = screen.AddComponent<ManualCameraRenderer>();
        monitor.cam = cam;
        monitor.mesh = mesh;
        monitor.onScreenMat = feed;
        return monitor;
    }

    // A body on the Player layer, eyes 1.6 m up, a right hand holding items.
    static PlayerControllerB MakePlayer(string name, Vector3 at, float yaw, bool local)
    {
        GameObject go = New(name, null, at);
        go.layer = 3;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        // The box spans y 0..1.8 above the transform, which sits at the feet.
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        NetworkObject net = go.AddComponent<NetworkObject>();
        PlayerControllerB player = go.AddComponent<PlayerControllerB>();
        player.playerUsername = name;
        player.gameplayCamera = New("PlayerCamera", go.transform, new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
        player.thisPlayerBody = New("ScavengerModel", go.transform).transform;
        // hand.R sits under metarig under the model, 1.1 m up and 0.35 m forward; Status lists its
        // children other than the holder as what the hand wears.
        Transform hand = New("hand.R", New("metarig", player.thisPlayerBody).transform, new Vector3(0.25f, 1.1f, 0.35f)).transform;
        // One transform serves as both the local and the server item holder.
        player.localItemHolder = player.serverItemHolder = New("LocalItemHolder", hand).transform;
        net.Spawn();
        GameObject eyes = player.gameplayCamera.gameObject;
        // Only the local player gets the MainCamera tag, the listener and HDRP camera data; the
        // remote player's camera is disabled and carries a voice instead.
        if (local)
        {
            eyes.tag = "MainCamera";
            eyes.AddComponent<AudioListener>();
            eyes.AddComponent<HDAdditionalCameraData>();
            return player;
        }
        player.gameplayCamera.enabled = false;
        // Client 1 owns the crewmate, making it another client's player rather than the host's.
        net.ChangeOwnership(1);
        AudioSource voice = New("PlayerVoice", eyes.transform).AddComponent<AudioSource>();
        // A 2 s, 160 Hz tone, looped and fully 3D, heard out to 50 m.
        voice.clip = Tone("Voice", 2f, 160f);
        voice.loop = true;
        voice.spatialBlend = 1f;
        voice.maxDistance = 50f;
        voice.Play();
        player.currentVoiceChatAudioSource = voice;
        return player;
    }

    static AudioClip Tone(string name, float seconds, float hertz)
    {
        // 44100 samples per second, so 2 s gives 88200 samples; the cast truncates any fraction.
        float[] data = new float[(int)(seconds * 44100)];
        for (int i = 0; i < data.Length; i++)
        {
            // Amplitude 0.3 fades linearly to zero across the clip: halfway, at i = 44100 of
            // 88200, it is 0.15.
            data[i] = 0.3f * Mathf.Sin(2f * Mathf.PI * hertz * i / 44100f) * (1f - (float)i / data.Length);
        }
        AudioClip clip = AudioClip.Create(name, data.Length, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    // One frame: the players' ship-room flags follow the ship's room bounds, as the game's own check does.
    public static void Frame()
    {
        foreach (PlayerControllerB p in Round.allPlayerScripts)
        {
            // Both flags come from the same test, recomputed before each step, so a move shows in
            // them only after the next Frame.
            p.isInHangarShipRoom = p.isInElevator = InShipRoom(p);
        }
        Engine.Step(FrameTime);
    }

    /// <summary>
    /// Tests half a metre above the feet, so a player standing on the deck at y 0 is tested at y
    /// 0.5, inside the trigger's y -0.5..4.
    /// </summary>
    static bool InShipRoom(Component who) => Round.shipInnerRoomBounds.bounds.Contains(who.transform.position + Vector3.up * 0.5f);

    // Where the example puts someone, it sets the inside/outside flags that the game's entrances and
    // spawns would; a rift crossing leaves them to the mod.
    static void Place(Component who)
    {
        // Same half-metre lift; the box spans x -15..15, y -51..-40, z 45..75, so someone on the
        // facility floor at y -50 is tested at -49.5, inside.
        bool inside = FacilityInside.Contains(who.transform.position + Vector3.up * 0.5f);
        if (who is PlayerControllerB p)
        {
            p.isInsideFactory = inside;
        }
        else if (who is EnemyAI e)
        {
            // Enemies get their ship flag here; players' ship-room flags come from Frame instead.
            e.isInsidePlayerShip = InShipRoom(e);
            e.isOutside = !inside;
        }
    }

    public static void Frames(float seconds)
    {
        // The frame count is rounded: wait 0.1 gives 5 frames, and zero or negative seconds run
        // none.
        for (int i = Mathf.RoundToInt(seconds / FrameTime); i > 0; i--)
        {
            Frame();
        }
    }

    public static void Run(string line)
    {
        // A null separator splits on any whitespace, and empty entries are dropped, so extra
        // spaces don't shift the arguments.
        string[] a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and # comments run nothing and are not echoed.
        if (a.Length == 0 || a[0].StartsWith("#"))
        {
            return;
        }
        // The echo goes through the tee too, so Printed interleaves commands with their output.
        Console.WriteLine("> " + line.Trim());
        try
        {
            Command(a, line.Trim());
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            Console.WriteLine("[Host] Could not read \"" + line.Trim() + "\": " + e.Message);
        }
    }

    /// <summary>
    /// A missing argument reads as the default, 0 unless given; a present one must parse in the
    /// invariant culture, with a dot as the decimal mark.
    /// </summary>
    static float F(string[] a, int i, float otherwise = 0f) => i < a.Length ? float.Parse(a[i], CultureInfo.InvariantCulture) : otherwise;

    static Vector3 V(string[] a, int i) => new Vector3(F(a, i), F(a, i + 1), F(a, i + 2));

    static void Command(string[] a, string line)
    {
        // Commands that run their own frames (walk, wait, load) or none (status, unknown) return;
        // the rest break to one Frame at the end.
        switch (a[0].ToLowerInvariant())
        {
            case "type":
                // Substring(4) drops the word type from the trimmed line, keeping the rest's case
                // and inner spacing; a bare type sends an empty line.
                Terminal.TypeLine(line.Substring(4).Trim());
                break;
            case "land":
                Round.StartGame();
                break;
            case "leave":
                Round.ShipLeave();
                break;
            case "dropship":
                Object.FindObjectOfType<ItemDropship>().LandShipOnServer();
                break;
            case "goto":
                // goto x y z yaw pitch: yaw is the teleport's rotation, pitch tilts the camera,
                // and missing values are 0.
                Player.TeleportPlayer(V(a, 1), true, F(a, 4));
                Player.gameplayCamera.transform.localEulerAngles = new Vector3(F(a, 5), 0f, 0f);
                Place(Player);
                break;
            case "walk":
                Walk(F(a, 1));
                return;
            case "grab":
                if (Player.BeginGrabObject() == null) Console.WriteLine("[Host] Nothing to grab within reach.");
                break;
            case "drop":
                Player.DiscardHeldObject();
                break;
            case "use":
                if (Player.currentlyHeldObjectServer != null) Player.currentlyHeldObjectServer.UseItemOnClient(true);
                else Console.WriteLine("[Host] Nothing in hand.");
                break;
            case "interact":
                // E is held for a tenth of a second.
                Player.isHoldingInteract = true;
                // The flag stays up for five frames (0.1 s), and the switch's Frame then runs with
                // it down.
                Player.Interact();
                Frames(0.1f);
                Player.isHoldingInteract = false;
                break;
            case "build":
                BuildMode(V(a, 1), F(a, 4));
                break;
            case "enemy":
                // enemy kind x y z [mode]: the mode is the sixth word, empty when absent.
                Enemy(a[1].ToLowerInvariant(), V(a, 2), a.Length > 5 ? a[5].ToLowerInvariant() : "");
                break;
            case "noise":
                // noise x y z [range]: the range defaults to 10 and the loudness is fixed at 0.6.
                RoundManager.Instance.PlayAudibleNoise(V(a, 1), F(a, 4, 10f), 0.6f);
                break;
            case "sound":
                Sound(V(a, 1));
                break;
            case "crew":
                // Position only; Place then updates the crewmate's facility flag.
                Crewmate.TeleportPlayer(V(a, 1));
                Place(Crewmate);
                break;
            case "wait":
                Frames(F(a, 1));
                return;
            case "save":
                GameNetworkManager.Instance.SaveGame();
                break;
            case "load":
                // Rebuilds from the current save name and runs its own first frame, so no extra
                // Frame follows.
                Build(true);
                return;
            case "status":
                Status();
                return;
            default:
                Console.WriteLine("[Host] Unknown command: " + a[0]);
                return;
        }
        Frame();
    }

    // Forward at walking pace, frame by frame; a rift crossed on the way turns the walk with the player.
    static void Walk(float metres)
    {
        // Steps of 0.08 m, the last one cut to what is left: walk 0.2 moves 0.08, 0.08 and 0.04
        // over three frames; zero or negative does nothing.
        for (float done = 0f; done < metres; done += WalkSpeed * FrameTime)
        {
            // Forward is read again each step and flattened, so a turn during the walk changes
            // later steps and a tilt never moves the player up or down.
            Vector3 forward = Player.transform.forward;
            forward.y = 0f;
            Player.transform.position += forward.normalized * Mathf.Min(WalkSpeed * FrameTime, metres - done);
            Frame();
        }
    }

    static void BuildMode(Vector3 at, float yaw)
    {
        // Only the first PlaceableShipObject found is moved; with several, which one is not
        // specified.
        PlaceableShipObject placeable = Object.FindObjectOfType<PlaceableShipObject>();
        if (placeable == null)
        {
            Console.WriteLine("[Host] Nothing in the ship to move.");
            return;
        }
        ShipBuildModeManager build = ShipBuildModeManager.Instance;
        build.EnterBuildMode(placeable);
        build.MoveGhost(at, new Vector3(0f, yaw, 0f));
        Frame();
        Console.WriteLine("[Build] Ghost at " + build.ghostObject.position + ".");
        // Placing comes after the print, so the printed spot is the ghost's position just before
        // placing.
        build.PlaceGhost();
    }

    static void Enemy(string kind, Vector3 at, string mode)
    {
        // Only jester and springman map to game names and AI classes; any other word becomes a
        // plain EnemyAI named as typed.
        string name = kind == "jester" ? "Jester" : kind == "springman" ? "Spring" : kind;
        GameObject go = New(name, null, at);
        go.layer = 19;
        BoxCollider body = go.AddComponent<BoxCollider>();
        // The box spans y 0..2 above the spawn point.
        body.center = Vector3.up;
        body.size = new Vector3(1f, 2f, 1f);
        NavMeshAgent agent = go.AddComponent<NavMeshAgent>();
        // Jesters move at 6, all other kinds at 3.5.
        agent.speed = kind == "jester" ? 6f : 3.5f;
        EnemyAI ai = kind == "jester" ? go.AddComponent<JesterAI>() : kind == "springman" ? go.AddComponent<SpringManAI>() : go.AddComponent<EnemyAI>();
        ai.agent = agent;
        // A fresh EnemyType per spawn holds only the name that Status prints.
        ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        ai.enemyType.enemyName = name;
        go.AddComponent<NetworkObject>().Spawn();
        Place(ai);
        // chase: hunting the player (a jester berserk); aware: on the alert, no target.
        if (mode == "chase")
        {
            ai.SetMovingTowardsTargetPlayer(Player);
            // chase puts a jester in state 2 and any other kind in state 1, the index aware uses;
            // any other mode leaves the default state.
            ai.currentBehaviourStateIndex = kind == "jester" ? 2 : 1;
        }
        else if (mode == "aware")
        {
            ai.currentBehaviourStateIndex = 1;
        }
    }

    static void Sound(Vector3 at)
    {
        AudioSource source = New("Clank", null, at).AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.maxDistance = 30f;
        AudioClip clip = Tone("Clank", 0.6f, 440f);
        source.PlayOneShot(clip);
        // The clip lasts 0.6 s, so the object lives 0.8 s in all.
        Object.Destroy(source.gameObject, clip.length + 0.2f);
    }

    static void Status()
    {
        PlayerControllerB p = Player;
        // Checked in order: leaving wins over orbit, and landed means neither flag is set.
        string ship = Round.shipIsLeaving ? "leaving" : Round.inShipPhase ? "in orbit" : "landed";
        Print($"time {Time.time:0.00} s, ship {ship}, credits {Terminal.groupCredits}{(ShipBuildModeManager.Instance.InBuildMode ? ", build mode" : "")}, dropship {(Object.FindObjectOfType<ItemDropship>().shipLanded ? "landed" : "away")}");
        // The ship room wins over the facility: a player with both flags reads as in the ship.
        string place = p.isInHangarShipRoom ? "in the ship" : p.isInsideFactory ? "inside the facility" : "outside";
        Print($"player {p.playerUsername} at {p.transform.position}, yaw {p.transform.eulerAngles.y:0}, pitch {p.gameplayCamera.transform.localEulerAngles.x:0}: {place} (isInHangarShipRoom {p.isInHangarShipRoom}, isInElevator {p.isInElevator}, isInsideFactory {p.isInsideFactory})");
        // Pocketed lists filled slots other than the held one, and nothing when there are none.
        Print("held: " + Describe(p.currentlyHeldObjectServer) + "; pocketed: "
            + string.Join(", ", p.ItemSlots.Where(i => i != null && i != p.currentlyHeldObjectServer).Select(Describe).DefaultIfEmpty("nothing")));
        Transform hand = p.localItemHolder.parent;
        Print("right hand wears: " + string.Join(", ", Enumerable.Range(0, hand.childCount).Select(hand.GetChild).Where(c => c != p.localItemHolder).Select(c => c.name).DefaultIfEmpty("nothing")));
        // Only items no player holds are listed, with their positions.
        foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>().Where(i => i.playerHeldBy == null))
        {
            Print($"item {Describe(item)} at {item.transform.position}{(item.isInShipRoom ? ", in the ship" : "")}");
        }
        foreach (RiftLink link in RiftLink.Links)
        {
            Print($"rift: wall end at {link.Wall.transform.position} ({(link.Wall.FacilityInside ? "inside the facility" : "outside")}, view {(link.Wall.ViewLive ? "live" : "off")}), ship end at {link.ShipSide.transform.position} (view {(link.ShipSide.ViewLive ? "live" : "off")}), {link.CloseAt - Time.time:0.0} s left");
        }
        if (RiftLink.Links.Count == 0) Print("rifts: none");
        RiftFrame frame = RiftFrame.Active;
        Print(frame == null ? "frame: none" : $"frame at {frame.transform.position}, yaw {frame.transform.eulerAngles.y:0}");
        foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
        {
            // A hunted player wins over a destination; with neither, the monster reads as idle.
            string doing = e.movingTowardsTargetPlayer && e.targetPlayer != null ? "hunting " + e.targetPlayer.playerUsername : e.moveTowardsDestination ? "heading to " + e.destination : "idle";
            Print($"monster {e.enemyType.enemyName} at {e.transform.position}, state {e.currentBehaviourStateIndex}, {doing}, {(e.isInsidePlayerShip ? "in the ship" : e.isOutside ? "outside" : "inside the facility")}");
        }
        Print($"crewmate {Crewmate.playerUsername} at {Crewmate.transform.position}, voice at {Crewmate.currentVoiceChatAudioSource.transform.position}");
        foreach (AudioSource s in Object.FindObjectsOfType<AudioSource>().Where(s => s.Sounding.Any()))
        {
            Print($"sound {string.Join(", ", s.Sounding.Select(c => c.name))} from {s.gameObject.name} at {s.transform.position}");
        }
    }

    static string Describe(GrabbableObject item)
    {
        if (item == null) return "nothing";
        ScanNodeProperties scan = item.GetComponentInChildren<ScanNodeProperties>(true);
        // The scan node's subtext, found among inactive children too, is added in brackets when a
        // node exists.
        return item.itemProperties.itemName + (scan != null ? " [" + scan.subText + "]" : "");
    }

    static void Print(string text) => Console.WriteLine("[Status] " + text);

    // Copies every printed line into Printed.
    sealed class Tee : TextWriter
    {
        readonly TextWriter _inner;
        readonly StringBuilder _line = new StringBuilder();

        public Tee(TextWriter inner) => _inner = inner;

        public override Encoding Encoding => _inner.Encoding;

        /// <summary>
        /// Single characters go through Write(string), so every path fills the same line buffer.
        /// </summary>
        public override void Write(char value) => Write(value.ToString());

        public override void Write(string value)
        {
            _inner.Write(value);
            // Lines are cut at '\n' and a trailing '\r' is trimmed, so both line-ending styles
            // give the same entry; text after the last newline waits in the buffer.
            foreach (char c in value ?? "")
            {
                if (c != '\n')
                {
                    _line.Append(c);
                    continue;
                }
                Printed.Add(_line.ToString().TrimEnd('\r'));
                _line.Clear();
            }
        }
    }
}
