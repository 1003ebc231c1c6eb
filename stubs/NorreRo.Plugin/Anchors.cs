/*
 * Stand-in for the CMS host's SDK: the plugin imports these namespaces, and a namespace of a
 * referenced assembly only exists when it holds a public type. Each holds one empty marker.
 */
namespace NorreRo.Plugin.Abstractions { public static class NamespaceAnchor { } }
namespace NorreRo.Plugin.Abstractions.Identity { public static class NamespaceAnchor { } }
namespace NorreRo.Plugin.Abstractions.Person { public static class NamespaceAnchor { } }
namespace NorreRo.Plugin.Data { public static class NamespaceAnchor { } }
namespace NorreRo.Plugins { public static class NamespaceAnchor { } }
