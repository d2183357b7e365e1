/*
 * Delegate signature for events that pass their sender together with a PowerPackLoaderEventArgs
 * holding success and message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using TelriNia.Xrm.PowerPack.Service;
using System.Json;
using System.ComponentModel.DataAnnotations;

namespace TelriNia.Xrm.PowerPack
{
    public delegate void PowerPackLoaderEventHandler(object sender, PowerPackLoaderEventArgs e);
}
