/*
 * Declares the enums for a component's install state and for picking a section icon.
 */
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ElvaBex {
/// <summary>
/// NotInstalled is 0, so an unset PartState defaults to it.
/// </summary>
enum PartState { NotInstalled, Installed, UpdateReady, Partial }
enum Glyph { Patch, Mods }
}
