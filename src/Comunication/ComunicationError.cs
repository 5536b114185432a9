/*
 * Classifies an exception as ignorable when its runtime type is, or derives from, WCF's
 * CommunicationException or ObjectDisposedException, using IsAssignableFrom over a fixed list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElreRo.Hub.Comunication
{
    static class ComunicationError
    {
        static List<Type> _ignoredExceptions = new List<Type>
        {
            typeof(System.ServiceModel.CommunicationException),
            typeof(ObjectDisposedException)
        };

        public static bool IsIgnoredException(Exception ex)
        {
            var exType = ex.GetType();
            return _ignoredExceptions.Any(i => i.IsAssignableFrom(exType));
        }
    }
}
