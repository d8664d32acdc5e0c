// Linked-device bookkeeping: a plain JSON file in the account's files directory
namespace Soltetor.Core.Identity;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

public sealed class LinkedDevicesStore(string directory)
{
    private readonly string _file = Path.Combine(directory, "linked-devices.json");

    public IReadOnlyList<DeviceInfo> Load()
    {
        try
        {
            // Any read or parse failure, including a missing file, gives an empty list.
            return JsonSerializer.Deserialize<List<DeviceInfo>>(File.ReadAllText(_file)) ?? new List<DeviceInfo>();
        }
        catch
        {
            return Array.Empty<DeviceInfo>();
        }
    }

    public void Save(DeviceInfo device)
    {
        // A device already stored with the same Id is replaced and moved to the end. Because Load
        // swallows errors, an unreadable file is overwritten with this device alone.
        var list = Load().Where(d => d.Id != device.Id).Append(device).ToList();
        File.WriteAllText(_file, JsonSerializer.Serialize(list));
    }
}
