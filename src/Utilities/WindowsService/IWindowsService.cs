using System;

namespace Calbevex.BELVIZA.Utilities.WindowsService
{
    /// <summary>
    /// A service that WindowsServiceStarter starts, and stops by disposing it.
    /// </summary>
    public interface IWindowsService : IDisposable
    {
        void Start();
    }
}
