// Drives Valritix.NorraLia against one charge point, or the stand-in of stubs/ChargePoint:
//   dotnet run --project Valritix/example -- <address> <user> <password> [key=value]
// A string value keeps its JSON quotes, e.g. ChargePointName_custom="Garage".
using System;
using Valritix;

if (args.Length < 3)
    {
    Console.WriteLine("Usage: <address> <user> <password> [key=value]");
    return 1;
    }

NorraLia chargePoint = new(args[0], args[1], args[2]);
if (!await chargePoint.LoginAsync())
    {
    Console.WriteLine("Login failed: " + chargePoint.GetDeviceState());
    return 1;
    }

await chargePoint.UpdateFwVersionAsync();
Console.WriteLine("Firmware: " + chargePoint.deviceSwVersion);

if (await chargePoint.UpdateStatusAsync())
    {
    foreach (CPStatusElement row in chargePoint.ParseStatusFields()!)
        {
        Console.WriteLine(row.Group + " | " + row.Name + ": " + row.Value1 + " " + row.Value2);
        }
    }

if (await chargePoint.UpdateSettingsAsync())
    {
    chargePoint.ParseSettingsFields();
    foreach (CPSettingsElement setting in chargePoint.CpSettings!)
        {
        // Sub-group headers have no name; an enum's ValueRead is the index of its option.
        if (setting.Name != null)
            {
            string? value = setting.Type == "enum" && setting.ValueRead != null ? setting.Options![int.Parse(setting.ValueRead)].Key : setting.ValueRead;
            Console.WriteLine(setting.Group + " | " + setting.Name + " (" + setting.Key + "): " + value);
            }
        }
    }

if (args.Length > 3)
    {
    string[] keyValue = args[3].Split('=', 2);
    Console.WriteLine("Changed " + keyValue[0] + ": " + await chargePoint.ChangeSettingAsync(keyValue[0], keyValue[1]));
    if (await chargePoint.RebootAsync(true))
        {
        Console.WriteLine("Rebooting, as the change requires.");
        }
    }

return 0;
