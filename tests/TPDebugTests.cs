/*
 * Listens on TPDebug.LogForwarding while logging at each level, and expects each entry as its
 * level and text, with [name (type)] > prefixed only when a context object is passed.
 */
using System;
using System.Collections.Generic;
using TPLib;
using UnityEngine;
using Xunit;

public class TPDebugTests
{
    [Fact]
    public void LogForwardingGetsEachLevelWithItsText()
    {
        List<string> forwarded = new List<string>();
        Action<LogType, string> listener = (type, message) => forwarded.Add(type + " " + message);
        TPDebug.LogForwarding += listener;
        try
        {
            UnityEngine.Object keyboard = new UnityEngine.Object { name = "Keyboard" };
            TPDebug.Log("lit", keyboard);
            TPDebug.LogWarning(42);
            TPDebug.LogError("lost", keyboard);
        }
        finally
        {
            // Unsubscribing in finally stops the listener from collecting other logs, even when a
            // log call throws.
            TPDebug.LogForwarding -= listener;
        }
        Assert.Equal(new[] { "Log [Keyboard (Object)] > lit", "Warning 42", "Error [Keyboard (Object)] > lost" }, forwarded);
    }
}
