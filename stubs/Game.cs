/*
 * Stand-in for the game's own classes, plain and only as far as the plug-in calls or patches them.
 * ZNet is one machine (server or client); ZRoutedRpc joins every machine of the process in memory,
 * with no sockets, so a server and its clients can run side by side. EnvMan turns the world time
 * into a day fraction on a short game day; Player sleeps, wakes and shows messages on the console.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Une machine du réseau : serveur (hôte ou dédié) ou client.</summary>
public class ZNet
{
    /// <summary>La machine courante.</summary>
    public static ZNet instance;

    // Set by the host's part before Awake.
    public bool m_isServer;
    public long m_uid;
    public int m_peerCount;
    /// <summary>Sur un client, le pair du serveur ; null sur le serveur.</summary>
    public ZNetPeer m_serverPeer;

    internal ZRoutedRpc m_routedRpc;
    private double m_netTime;

    public void Awake()
    {
        instance = this;
        m_routedRpc = new ZRoutedRpc(this);
    }

    public void Update()
    {
        // The server's world clock runs on real frame time.
        if (m_isServer)
            m_netTime += Time.unscaledDeltaTime;
    }

    public bool IsServer() => m_isServer;

    public int GetPeerConnections() => m_peerCount;

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time)
    {
        m_netTime = time;
    }

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;
}

public class ZNetPeer
{
    public long m_uid;
}

/// <summary>RPC routés entre les machines du processus.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    /// <summary>Celui de la machine courante.</summary>
    public static ZRoutedRpc instance => ZNet.instance?.m_routedRpc;

    // One machine per uid: a machine that wakes under a uid already known replaces the old one.
    private static readonly Dictionary<long, ZRoutedRpc> Machines = new Dictionary<long, ZRoutedRpc>();

    private readonly ZNet m_net;
    private readonly Dictionary<string, Action<long, object>> m_handlers = new Dictionary<string, Action<long, object>>();

    internal ZRoutedRpc(ZNet net)
    {
        m_net = net;
        Machines[net.m_uid] = this;
    }

    public void Register<T>(string name, Action<long, T> handler)
    {
        m_handlers[name] = (sender, parameter) => handler(sender, (T)parameter);
    }

    public void InvokeRoutedRPC(long target, string name, params object[] parameters)
    {
        foreach (ZRoutedRpc receiver in new List<ZRoutedRpc>(Machines.Values))
        {
            if (target != Everybody && target != receiver.m_net.m_uid)
                continue;
            if (!receiver.m_handlers.TryGetValue(name, out Action<long, object> handler))
                continue;
            // Each receiver reads its own copy of the package, while its machine is current.
            object parameter = parameters[0] is ZPackage pkg ? pkg.Copy() : parameters[0];
            ZNet caller = ZNet.instance;
            ZNet.instance = receiver.m_net;
            try
            {
                handler(m_net.m_uid, parameter);
            }
            finally
            {
                ZNet.instance = caller;
            }
        }
    }
}

/// <summary>Paquet de données sérialisées.</summary>
public class ZPackage
{
    private readonly List<byte> m_data = new List<byte>();
    private int m_readPos;

    public void Write(int value) => m_data.AddRange(BitConverter.GetBytes(value));

    public void Write(bool value) => m_data.Add(value ? (byte)1 : (byte)0);

    public int ReadInt()
    {
        int value = BitConverter.ToInt32(m_data.ToArray(), m_readPos);
        m_readPos += sizeof(int);
        return value;
    }

    public bool ReadBool() => m_data[m_readPos++] != 0;

    internal ZPackage Copy()
    {
        ZPackage copy = new ZPackage();
        copy.m_data.AddRange(m_data);
        return copy;
    }
}

/// <summary>Environnement : durée du jour et fraction du jour affichée.</summary>
public class EnvMan
{
    public static EnvMan instance;

    // A short game day, as the game plays it.
    public long m_dayLengthSec = 1200L;
    public bool m_debugTimeOfDay;

    private float m_smoothDayFraction;
    private bool m_skipping;

    // Largest change of the shown day fraction in one frame.
    private const float MaxStep = 0.01f;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        double time = ZNet.instance.GetTimeSeconds();
        float fraction = RescaleDayFraction((float)(time % m_dayLengthSec / m_dayLengthSec));
        m_smoothDayFraction += Math.Clamp(fraction - m_smoothDayFraction, -MaxStep, MaxStep);
        // The game's skip happens at once; it is reported until the next frame.
        m_skipping = false;
    }

    private float RescaleDayFraction(float fraction)
    {
        // The game lengthens the day and shortens the night around noon.
        return fraction * fraction * (3f - 2f * fraction);
    }

    /// <summary>Le saut vers le matin du jeu : le monde passe au matin suivant.</summary>
    public void SkipToMorning()
    {
        double day = Math.Floor(ZNet.instance.GetTimeSeconds() / m_dayLengthSec) + 1d;
        ZNet.instance.SetNetTime(day * m_dayLengthSec + m_dayLengthSec * 0.25d);
        m_skipping = true;
    }

    public bool IsTimeSkipping() => m_skipping;

    public static bool IsNight() => instance.m_smoothDayFraction < 0.25f || instance.m_smoothDayFraction > 0.75f;

    public static bool IsAfternoon() => instance.m_smoothDayFraction >= 0.5f && instance.m_smoothDayFraction <= 0.75f;
}

/// <summary>Le personnage du joueur local.</summary>
public class Player
{
    private bool m_sleeping;

    public void SetSleeping(bool sleep)
    {
        if (m_sleeping && !sleep)
            Message(0, "$msg_goodmorning");
        m_sleeping = sleep;
    }

    public void Message(int type, string text)
    {
        Console.WriteLine("[Message] " + text);
    }
}
