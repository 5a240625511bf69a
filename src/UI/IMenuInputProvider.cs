/*
 * A source of key states for menu input, queried per Unity KeyCode.
 */
using UnityEngine;

namespace TelvaRen.UI;

public interface IMenuInputProvider
{
    bool AnyKey { get; }
    bool AnyKeyDown();
    bool GetKey(KeyCode key);
    bool GetKeyDown(KeyCode key);
}
