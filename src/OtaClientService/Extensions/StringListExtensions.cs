namespace OtaClientService.Extensions
{
    using System;
    using System.Collections.Generic;
    public static class StringListExtensions
    {
        /// <summary>
        /// Wraps each entry in double quotes in place, adding only the
        /// missing side: a"b becomes "a"b". Null entries throw.
        /// </summary>
        public static void WrapInQuotes(this List<string> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }

            for (int i = 0, end = data.Count; i < end; i++)
            {
                if (!data[i].StartsWith("\""))
                {
                    data[i] = "\"" + data[i];
                }

                if (!data[i].EndsWith("\""))
                {
                    data[i] = data[i] + "\"";
                }
            }

        }
    }
}
