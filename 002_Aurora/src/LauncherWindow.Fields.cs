/*
 * Holds the window's controls and the update state its async paths share: the active cancellation
 * source, the verified manifest, the install root and the busy and closing flags.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace Aurora
{
    public sealed partial class LauncherWindow : Window
    {
        TextBlock status, detail; ProgressBar progress; Button play, repair, cancel; ComboBox resolution;
        CheckBox windowed; CancellationTokenSource cts; Manifest ready; string root; bool busy, closing;
    }
}
