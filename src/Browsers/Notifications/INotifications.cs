/*
 * Contract for finding malicious items of one kind and then removing them.
 */
using ElreRo.Common.Entities;
using System.Collections.Generic;

namespace ElreRo.Hub.Browsers.Notifications
{
    public interface INotifications<T>
    {
        IEnumerable<T> FindMalicious();
        bool RemoveMalicious(IEnumerable<T> maliciousDomains);
    }
}
