/*
 * Adds a readable and writable DelayDispose flag to the IDisposable contract.
 */
namespace Lorsafen.Data.Linq.OracleClient
{
    using System;

    internal interface IDelayDisposable : IDisposable
    {
        bool DelayDispose { get; set; }
    }
}
