/*
 * Nested data types for the registration call. SystemInfoModel is posted as JSON, with the
 * gathered hardware values carried as Keys name–value pairs. Response is read back from the
 * server's JSON reply and supplies the status, key and authCookie that the caller acts on.
 */
using System;
using System.Collections.Generic;

namespace WelvoBex
{
    public class Model
    {
        public class SystemInfoModel
        {
            public string MachineName { get; set; }
            public DateTime RequestDate { get; set; }
            public List<Keys> AuthKeys { get; set; }

            public string cmp_code { get; set; }
            public decimal client_code { get; set; }
        }

        public class Keys
        {
            public string Name { get; set; }
            public string Key { get; set; }
        }

        public class Response
        {
            public bool status { get; set; }
            public string key { get; set; }
            public string authCookie { get; set; }
            public string url { get; set; }
            public string message { get; set; }
            public string innerException { get; set; }
        }
    }
}
