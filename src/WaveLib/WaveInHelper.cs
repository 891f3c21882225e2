using System;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace WaveLib
{
    // Helper class for checking results of unmanaged Wavein functions


    internal class WaveInHelper
    {
        public static void Try(int err)
        {
            // Zero means success; any other code becomes the exception message.
            if (err != 0)
                throw new Exception(err.ToString());
        }
    }
}
