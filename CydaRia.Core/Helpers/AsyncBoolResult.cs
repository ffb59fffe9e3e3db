/*
 * Holds an operation's outcome as a success flag and an error message; the parameterless
 * constructor sets them to false and empty.
 */
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using CydaRia.Storage;


namespace CydaRia.Core.Helpers
{    
    public struct AsyncBoolResult
    {
        public AsyncBoolResult()
        {
            success = false;
            errMsg = string.Empty;
        }

        public bool success;
        public string errMsg;
    }

}
