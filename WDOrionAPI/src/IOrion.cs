/*
 * Contract for a disposable device connection that reports system information.
 */
using System;
using WDOrionAPI.Serializable;

namespace WDOrionAPI
{
    public interface IOrion : IDisposable
    {
        SystemInformation GetSystemInformation();
    }
}
