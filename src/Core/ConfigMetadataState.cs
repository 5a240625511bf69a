/*
 * A serializable record of a config file's display name, note, and its UTC created and updated
 * times, stored as strings.
 */
using System;
using TelvaRen.UI;
using TelvaRen.Core;
using TelvaRen.UI.Features;

namespace TelvaRen.Core;


[Serializable]
public class ConfigMetadataState
{
    public string displayName;
    public string note;
    public string createdAtUtc;
    public string updatedAtUtc;
}
