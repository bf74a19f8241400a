using System.Net.NetworkInformation;

namespace SytaRa.AsyncTasks.Utils;

public static class Network
{
    /// <summary>
    /// Verifica se há conexão com a internet.
    /// </summary>
    /// <returns>True se estiver disponível, False caso contrário.</returns>
    public static bool IsInternetAvailable()
    {
        // A quick exit when no interface is connected, before scanning every adapter.
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return false;
        }

        // This checks adapter state only and sends no traffic, so a working LAN adapter with no
        // route outside still returns true.
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Ignora se não estiver operacional
            if (ni.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            // Ignora interfaces de loopback e túneis (VPN/interno)
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            // Se chegou aqui, é uma interface válida por onde trafega internet real
            return true;
        }

        // Reached when every interface is down, loopback or a tunnel.
        return false;
    }
}
