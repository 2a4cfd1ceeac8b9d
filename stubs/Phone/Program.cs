// The phone stand-in's console: starts the app on the phone (data folder PHONE_HOME, default
// ~/.ixlaZo-phone) and reads the screen's commands from the keyboard.
using System;
using System.IO;

namespace Phone
{
    static class Program
    {
        static void Main()
        {
            var home = Environment.GetEnvironmentVariable("PHONE_HOME");
            if (string.IsNullOrEmpty(home))
                home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixlaZo-phone");
            Console.WriteLine(PhoneHost.Help);
            using (var phone = PhoneHost.Start(home, Console.WriteLine))
            {
                phone.Execute("");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                    phone.Execute(line);
            }
            // Background work of the app (jobs, transfers) ends with the phone.
            Environment.Exit(0);
        }
    }
}
