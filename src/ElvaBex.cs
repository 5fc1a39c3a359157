/*
 * Declares the enums for a component's install state and for picking a section icon.
 */

namespace ElvaBex {
/// <summary>
/// NotInstalled is 0, so an unset PartState defaults to it.
/// </summary>
enum PartState { NotInstalled, Installed, UpdateReady, Partial }
enum Glyph { Patch, Mods }
}
