using System;
using UnityEngine;

/// <summary>
/// The PreLoading scene's script: entered after the connect and the client's version check, it
/// loads the client's text tables and hands on to the login (OnPreLoadingComplete) on its first
/// frame.
/// </summary>
public class PreLoading : MonoBehaviour
{
    public static event Action OnPreLoadingComplete;

    private bool done;

    private void Start()
    {
        // The first lookup loads the language tables before the login screen needs them.
        Localization.Ui("loading");
    }

    private void Update()
    {
        if (done) return;
        done = true;
        OnPreLoadingComplete?.Invoke();
    }
}
