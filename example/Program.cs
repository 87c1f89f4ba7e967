using System;

namespace Boostera.Example
{
    /// <summary>
    /// Example: dotnet run --project example -- KEYFILE TEXT...
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Prints whether a new key file was made, then for each text its encrypted Data
        /// and, on the next line, the text decrypted again.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- KEYFILE TEXT...");
                return 1;
            }
            Console.WriteLine(HistoryEncrypted.CreateKey(args[0]));
            for (int i = 1; i < args.Length; i++)
            {
                HistoryEncrypted historyEncrypted = HistoryEncrypted.EncryptData(args[i], args[0]);
                Console.WriteLine(historyEncrypted.Data);
                Console.WriteLine(HistoryEncrypted.DecryptData(historyEncrypted, args[0]));
            }
            return 0;
        }
    }
}
