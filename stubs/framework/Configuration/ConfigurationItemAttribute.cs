// Stand-in for the agent framework's configuration item attribute.
using System;

namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// Marks a public field of a ConfigurationFile subclass as stored in its file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ConfigurationItemAttribute : Attribute
    {
    }
}
