/*
 * Supplies one compile-time constant naming the root interface module.
 */
namespace Qt.Qml {
    public static class Modules {
        /// <summary>
        /// Being const, this value is built into each caller when it compiles.
        /// </summary>
        public const string Root = "Application";
    }
}
