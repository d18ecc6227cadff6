// Stand-in: the same class with the public half of the stand-in update server's key pair
// (stubs/server/standin-key.xml), compiled instead of src/LauncherTrust.cs by -p:StandIn=true.

/// <summary>
/// Holds the launcher's RSA public key in the XML form that RSA.FromXmlString accepts.
/// </summary>
static class LauncherTrust
{
    /// <summary>
    /// Only the public modulus and exponent are here, so this key can verify signatures but cannot
    /// create them; replacing it changes which signatures are accepted.
    /// </summary>
    internal const string PublicKey =
        "<RSAKeyValue><Modulus>weWw4saEHjw/BFKV3rJYgUmxBm7gfR5P3donzEPiLcG4lHU8p3bRriLBrapMH2BHRPPxzvb5oKC1HPCaCjWGiH5GAp+VvQ5YGFaC2fp/WRH39HKcGNJTNQn6amIate0oNS9ciC6zSq6cvxqzgcwkiP5dTpG92MsDOXIrf6UGjj4MaSY5vDBGyWaZx4S+mrjjtGxeKwdiyTVMa7geDeBg3Rsn3E1SixV9NVD3d47L2+HGvsAy/9rmjNN3VeI3FJrfeGxuDDF3joqBvvuhtUjGI5eCOeIGpuOjidBcFZsOSFIGbx9w5BBz0uCcquhOwsVWMDrWUORsXRWDkZ1k3wWuzCIf289z65A81ONseKUuYut1GoXhsmKxR9j4I0fNS23z0WIFBTzb91fQIruhHj68geCDxwEb7IF1/k1Z7XByeQdGVNT7Kd5Zvd/WtYUAWMrHca+hHJTIBizyEe1smvSwxY3XFaNpu3YNZnJc6a+TV/Kplt3MjZ5HY0WZSzNjlLb5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
