/*
 * Pairs a name with an action taking a string callback and an int callback.
 */
using System;

namespace ElvaBex
{
    internal sealed class Step
    {
        public string Name;
        public Action<Action<string>, Action<int>> Run;
    }
}
