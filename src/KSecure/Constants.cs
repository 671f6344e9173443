namespace KSecure
{
    public class Constants
    {
        // Passphrases built into the product: PASS protects its own files, IOSEXCHANGE fields exchanged with the key service.
        public const string PASS = "EvreLor#Vault$Config!2019";
        public const string IOSEXCHANGE = "Quatefen@IOS%Exchange*2019";
    }
}
