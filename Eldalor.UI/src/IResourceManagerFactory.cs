/*
 * Declares a disposable factory that hands out a ComponentResourceManager for the component type
 * passed in.
 */
namespace Eldalor.UI
{
    using System;
    using System.ComponentModel;

    //----------------------------------------------------------------------------
    public interface IResourceManagerFactory :
        IDisposable
    {
        ComponentResourceManager GetResourceManager(Type componentType);
    }
}
