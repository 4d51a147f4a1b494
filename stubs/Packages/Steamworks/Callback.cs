// Package stand-in for Steamworks.NET: a callback registration; Steam is not running, so it never fires.
using System;

namespace Steamworks
{
    public sealed class Callback<T> where T : struct
    {
        private readonly Action<T> func;

        private Callback(Action<T> func)
        {
            this.func = func;
        }

        public static Callback<T> Create(Action<T> func)
        {
            return new Callback<T>(func);
        }
    }
}
