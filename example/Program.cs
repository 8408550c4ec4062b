// Example host: does the automation host's part and no more, calling WelroVel's public static methods.
using System;
using System.IO;
using IBM.RPA.MetaBot.WelroVel;

public class Program {

    public static int Main(string[] args) {
        string result;
        // Each mode needs an exact argument count. args[1] is a path whose whole text is passed on
        // as the systems JSON, and the rest go through as plain strings.
        if(args.Length == 5 && args[0] == "next") {
            result = WelroVel.GetNextTask(File.ReadAllText(args[1]), args[2], args[3], args[4]);
        } else if(args.Length == 4 && args[0] == "details") {
            result = WelroVel.GetTaskDetails(File.ReadAllText(args[1]), args[2], args[3]);
        } else if(args.Length == 5 && args[0] == "complete") {
            WelroVel.CompleteTask(File.ReadAllText(args[1]), args[2], args[3], args[4]);
            // CompleteTask gives back nothing, so this mode prints nothing and exits with 0.
            return 0;
        } else {
            Console.Error.WriteLine("usage: next <systems.json> <systemKey> <taskPath> <sortAttributes> | details <systems.json> <systemKey> <tkiid> | complete <systems.json> <systemKey> <tkiid> <dataJson>");
            // Any other count or mode prints the usage line and exits with 1.
            return 1;
        }
        // A null result, such as GetNextTask finding no task, prints the word null.
        Console.WriteLine(result ?? "null");
        return 0;
    }

}
