// Stands in for the phone's touch screen and its user: starts the Baton app on the phone stand-in
// and reads commands from standard input, one a line (a file works, so runs can be scripted),
// printing the screen after each. BATON_API_URL (read by MauiProgram) names the server;
// BATON_DEVICE_DIR the phone's data folder.
using System.Text;
using BatonDevice;

const string Help = """
    commands:
      show                      print the screen
      type NAME TEXT            set the text of an Entry/Editor/SearchBar (x:Name); with a prompt open: type TEXT
      check NAME                tap a CheckBox or Switch (toggles it)
      tap TEXT [N]              tap the Nth button or tappable element showing TEXT (an open alert's button too)
      select N                  select item N of the list on screen
      tab TITLE                 switch to the Shell tab TITLE
      refresh                   pull to refresh
      more                      the list's remaining-items threshold is reached
      scroll top|bottom         scroll the list on screen
      slide [NAME] VALUE        move a Slider
      back                      the back key
      ok / cancel               answer the open alert
      wait SECONDS              let the app run
      waitfor TEXT [SECONDS]    wait until the screen shows TEXT (default 20 s); stops the run on timeout
      quit
    """;

try { Console.InputEncoding = Encoding.UTF8; } catch (IOException) { }
Console.OutputEncoding = Encoding.UTF8;

var exitCode = 0;
await using (var phone = await Phone.StartAsync())
{
    Console.WriteLine(phone.Screen());
    while (Console.ReadLine() is { } input)
    {
        var line = input.Trim();
        if (line.Length == 0 || line.StartsWith('#')) continue;
        Console.WriteLine($"> {line}");
        if (line == "quit") break;
        if (line == "help")
        {
            Console.WriteLine(Help);
            continue;
        }
        try
        {
            Console.WriteLine(await phone.RunAsync(line));
        }
        catch (PhoneCommandException e) when (line.StartsWith("waitfor", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine("FAILED: " + e.Message);
            exitCode = 1;
            break;
        }
        catch (PhoneCommandException e)
        {
            Console.WriteLine("ERROR: " + e.Message);
        }
    }
}
return exitCode;
