/*
 * This computer as the licence page shows it: its name and a stable hash that stands for it
 * without naming it (SHA-256 of the machine and user names, first 16 hex digits).
 */
using System.Security.Cryptography;
using System.Text;

namespace ForensicOffline.Licensing;

internal sealed record MachineIdentity(string MachineName, string MachineHash)
{
    public static MachineIdentity Build()
    {
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserDomainName));
        return new MachineIdentity(Environment.MachineName, BitConverter.ToString(hash, 0, 8).Replace("-", ""));
    }
}
