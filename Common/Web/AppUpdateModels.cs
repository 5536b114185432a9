namespace ElreRo.Common.Entities
{
    /// <summary>
    /// An application update as the web services describe it. Every member is text, because the hub
    /// compares the whole model with the signed token as a string dictionary. ChangeLog arrives
    /// base64-encoded; SavePath is set by the GUI and says where the installer is saved.
    /// </summary>
    public class AppUpdateModel
    {
        public string Version { get; set; }
        public string ChangeLog { get; set; }
        public string UrlCCSetup { get; set; }
        public string UrlSetupIss { get; set; }
        public string SavePath { get; set; }
    }

    /// <summary>
    /// Token is the update's fields encrypted with a key made from the setup package's hash;
    /// Signature signs the token with the private half of SignaturePubKey (RSA key XML).
    /// </summary>
    public class AppUpdateEnvelopeModel
    {
        public AppUpdateModel Update { get; set; }
        public string Token { get; set; }
        public string Signature { get; set; }
        public string SignaturePubKey { get; set; }
    }
}
