// Stands in for System.Management.Instrumentation (WMI provider attributes) under Mono: EngineServer.cs only imports the namespace, so it holds one unused marker.
namespace System.Management.Instrumentation
{
    /// <summary>Marks an assembly as instrumented for WMI; nothing here reads it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class InstrumentedAttribute : Attribute { }
}
