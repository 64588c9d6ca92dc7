// The start: launches the app's MainLauncher activity on the Android stand-in and hands standard
// input to the typed-touch device, which prints the screen after each command.
using AndroidStub;

Console.WriteLine(Device.Help);
Host.Start(typeof(FreeboxTelecommande.MainActivity).Assembly);
Device.Run(Console.In, Console.Out);
Host.Stop();
