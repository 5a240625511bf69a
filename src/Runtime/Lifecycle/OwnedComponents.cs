/*
 * Keeps MonoBehaviours registered through Track and tears them down in Dispose, newest first. Each
 * one is stopped, disabled and destroyed inside its own try, so one failure does not block the
 * rest; the list is then cleared.
 */
using System.Collections.Generic;
using TelvaRen.Runtime.Diagnostics;
using UnityEngine;

namespace TelvaRen.Runtime.Lifecycle;

internal sealed class OwnedComponents : IDisposable
{
    private readonly List<MonoBehaviour> _components = [];

    public void Dispose()
    {
        // Walking backwards destroys later-added components before the ones they were added after.
        for (int index = _components.Count - 1; index >= 0; index--)
        {
            MonoBehaviour component = _components[index];
            // Unity's bool conversion skips components already destroyed elsewhere.
            if (!component)
            {
                continue;
            }

            try
            {
                component.StopAllCoroutines();
                component.enabled = false;
                UnityEngine.Object.Destroy(component);
            }
            catch (Exception exception)
            {
                TelvaRenDiagnostics.Error(
                    "Lifecycle",
                    $"Failed to stop {component.GetType().Name}.",
                    exception,
                    notify: false);
            }
        }

        _components.Clear();
    }

    public T Track<T>(T component)
        where T : MonoBehaviour
    {
        // Null or destroyed components and repeats are not added, but the argument is returned
        // either way, so the call can wrap the expression that produced the component.
        if (component && !_components.Contains(component))
        {
            _components.Add(component);
        }

        return component;
    }
}
