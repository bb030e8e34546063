using System.Security.Cryptography;
using System.Text;

namespace GALREVAN.Framework.Common;

/// <summary>
/// Guid helpers.
/// </summary>
public static class GuidUtils
{
    /// <summary>Derives a Guid from a string: the same string always gives the same Guid.</summary>
    public static Guid GenerateGuidFromString(string value)
    {
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
