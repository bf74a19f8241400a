/*
 * Internal contracts for entering a load context and for opening, checking, instantiating and
 * releasing user-code assemblies.
 */
namespace SytaRa.Utils;

internal interface IHideDefaultLoadContext
{
    void Enter();
}

internal interface IUserCodeAssemblySource
{
    IUserCodeAssemblyHandle Open();
}

internal interface IUserCodeAssemblyHandle
{
    bool IsLive();
    object? CreateInstance();
    void Release();
}
