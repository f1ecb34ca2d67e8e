// Stand-in for the game's session and character save: Game, PlayerProfile (a file under PlayerProfile.DataRoot), Bed and FejdStartup's character preview.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerProfile
{
    private const int Version = 1;

    public static string DataRoot { get; set; } = Path.Combine(Path.GetTempPath(), "UtilitySorcery", "characters");

    public string m_playerName;
    private readonly string m_filename;
    private byte[] m_playerData;
    private bool m_haveLogoutPoint;
    private Vector3 m_logoutPoint;

    public PlayerProfile(string filename)
    {
        m_filename = filename;
        m_playerName = filename;
    }

    public string GetName() => m_playerName;

    public string GetPath() => Path.Combine(DataRoot, m_filename + ".fch");

    public void SavePlayerData(Player player)
    {
        var package = new ZPackage();
        player.Save(package);
        m_playerData = package.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null && m_playerData.Length > 0)
            player.Load(new ZPackage(m_playerData));
    }

    /// <summary>
    /// Keeps a single logout point for the whole profile, whereas the game stores one for each
    /// world.
    /// </summary>
    public void SetLogoutPoint(Vector3 point)
    {
        m_haveLogoutPoint = true;
        m_logoutPoint = point;
    }

    public bool HaveLogoutPoint() => m_haveLogoutPoint;

    public Vector3 GetLogoutPoint() => m_logoutPoint;

    public bool Save()
    {
        var package = new ZPackage();
        package.Write(Version);
        package.Write(m_playerName ?? "");
        package.Write(m_haveLogoutPoint);
        package.Write(m_logoutPoint);
        package.Write(m_playerData ?? new byte[0]);
        string path = GetPath();
        try
        {
            Directory.CreateDirectory(DataRoot);
            File.WriteAllBytes(path + ".new", package.GetArray());
            File.Move(path + ".new", path, true);
            return true;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            Debug.LogError("Failed to save profile " + path + ": " + error.Message);
            return false;
        }
    }

    public bool Load()
    {
        string path = GetPath();
        if (!File.Exists(path))
            return false;
        var package = new ZPackage(File.ReadAllBytes(path));
        if (package.ReadInt() != Version)
            return false;
        m_playerName = package.ReadString();
        m_haveLogoutPoint = package.ReadBool();
        m_logoutPoint = package.ReadVector3();
        m_playerData = package.ReadByteArray();
        return true;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_staminaRate = 1f;
    public static float m_enemyDamageRate = 1f;

    public PlayerProfile m_playerProfile;
    public string m_profileName = "player";
    public float m_worldLevelMineHPMultiplier = 1f;
    public float m_difficultyScaleRange = 200f;
    public float m_damageScalePerPlayer = 0.04f;
    private bool m_shuttingDown;

    private void Awake()
    {
        instance = this;
        if (m_playerProfile == null)
        {
            m_playerProfile = new PlayerProfile(m_profileName);
            m_playerProfile.Load();
        }
    }

    private void OnDestroy()
    {
        m_shuttingDown = true;
        if (instance == this)
            instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public bool IsShuttingDown() => m_shuttingDown;

    public bool WaitingForRespawn() => !Player.m_localPlayer;

    public float GetDifficultyDamageScalePlayer(Vector3 pos)
    {
        int players = 0;
        foreach (Player player in Player.GetAllPlayers())
            if (Vector3.Distance(player.transform.position, pos) <= m_difficultyScaleRange)
                players++;
        return 1f + Mathf.Max(0, players - 1) * m_damageScalePerPlayer;
    }

    public void SavePlayerProfile(bool setLogoutPoint)
    {
        Player player = Player.m_localPlayer;
        if (player)
        {
            m_playerProfile.SavePlayerData(player);
            if (setLogoutPoint)
                m_playerProfile.SetLogoutPoint(player.transform.position);
        }
        m_playerProfile.Save();
    }
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep");

    public string GetHoverName() => Localization.instance.Localize("$piece_bed");

    /// <summary>
    /// Unlike the game's bed, this one sleeps at once whenever it is night: it checks no owner,
    /// roof, nearby fire or enemies, sets no spawn point and skips to morning without waiting for
    /// every player to be asleep.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player))
            return false;
        if (EnvMan.instance && !EnvMan.instance.IsNight())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        if (EnvMan.instance)
            EnvMan.instance.SkipToMorning();
        if (Game.instance)
            Game.instance.SavePlayerProfile(false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_playerPrefab;
    public Transform m_characterPreviewPoint;
    public string m_profileName = "player";
    private GameObject m_playerInstance;

    private void Awake() => instance = this;

    private void Start()
    {
        var profile = new PlayerProfile(m_profileName);
        profile.Load();
        SetupCharacterPreview(profile);
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public Player GetPreviewPlayer() => m_playerInstance ? m_playerInstance.GetComponent<Player>() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupCharacterPreview(PlayerProfile profile)
    {
        if (m_playerInstance)
            Destroy(m_playerInstance);
        if (!m_playerPrefab)
            return;
        Vector3 position = m_characterPreviewPoint ? m_characterPreviewPoint.position : transform.position;
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_playerInstance = Instantiate(m_playerPrefab, position, Quaternion.identity);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        Player player = m_playerInstance.GetComponent<Player>();
        if (player && profile != null)
            profile.LoadPlayerData(player);
    }
}
