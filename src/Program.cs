/*
 * Command-line entry point that checks the argument count and printer model, then registers an
 * address-book entry through KyoceraAddressBook and prints the returned text; exits 2 on a wrong
 * argument count, 1 on any refusal or exception, 0 on success.
 */
using System;

namespace PrinterSetup {
    internal static class Program {
        static int Main(string[] args) {
            if(args.Length<7||args.Length>8){Console.Error.WriteLine("사용법: PrinterSetup.exe MODEL PRINTER_IP NAME PC_HOST SHARE USER PASSWORD [ENGLISH_NAME]");return 2;}
            if(!KyoceraAddressBook.IsSupported(args[0])){Console.Error.WriteLine("지원하지 않는 복합기 모델이에요: "+args[0]);return 1;}
            // Without an eighth argument, the English name is built from NAME by EnglishName, and
            // Console.WriteLine serves as the progress callback.
            try{Console.WriteLine(KyoceraAddressBook.RegisterSmb(args[1],args[2],args.Length>7?args[7]:KyoceraAddressBook.EnglishName(args[2]),args[3],args[4],args[5],args[6],Console.WriteLine));return 0;}
            catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}
        }
    }
}
