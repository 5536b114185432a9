namespace ElreRo.Common.CCDB { public class Updater {} public class P1 {} }
namespace ElreRo.Common.LicenseHelper { public static class LicenseValidator {} public class LicenceInfo {} public enum StatusCode {} }
namespace ElreRo.Common.Encryptors { public static class EncryptorHelper {} public static class RSAHelper {} }
namespace ElreRo.Common { public class WebClient { public System.Collections.Generic.List<string> GetRemoteWhiteList() => null; } }
