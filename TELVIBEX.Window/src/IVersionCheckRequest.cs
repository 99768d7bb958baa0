/*
 * Starts a request whose result arrives later as a string dictionary passed to a callback.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Window
{
    internal interface IVersionCheckRequest
    {
        void BeginRequest(Action<Dictionary<string, string>> callback);
    }
}
