/// <summary>
/// Holds an RSA public key as an XML RSAKeyValue string, with modulus and exponent elements in the
/// form .NET's RSA.FromXmlString reads; it is internal, so any class in this assembly can use it.
/// </summary>
static class LauncherTrust
{
    internal const string PublicKey =
        "<RSAKeyValue><Modulus>uZKW/vpxxfulPHC+T3SSweCVK/JnHN3RlW/ZagigjREmsCcNkfdUOnypqZZ8wPt/PhkwbIPyZ3YC5Cy/UKxv2C/Z1GPZb3hqe2b8Qd61qi9aFaVaGbdle8f+MYYlVNFoK8H/v463EZ8wQ7QV/erd+EChckf9FPSB4IS0NI7oWXllEgFpBgpXuoPDwHbdZvmO8e43GnNAHCO84uQsBfA0Ls7STM17m2N6hTgcTUcbxdoKWf7A98qFozO5oAMDthYzma54yD5EN9cKiwHMesziEDlz3G6MoVV5AYEmOZj3Iz9jorviysniJE7BgczNvcT6YD3HXeeKyA24K9EqHLR3cFtoQ7IrbfgaPRYHbVzvuExFw3lwPI4kp618evUOokUEHs9gHiXt2xhKkTlzFoXPaE8Lny9xPD9xXxzcXtQPaLSCzBP+ERBFdPSIaRq6PHHX/kZqvg2teoAhHdKKPayMWG7ya4SZakHQARQrhKOjh0g8doQtnngIqcj3AJMQzUBp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
