// A stand-in for the Facebook SDK's analytics (Facebook.Unity): an app event is printed as one line.
using System;
using System.Collections.Generic;

namespace Facebook.Unity
{
    public static class FB
    {
        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null) =>
            Console.WriteLine("event " + logEvent + " " + valueToSum);
    }
}
