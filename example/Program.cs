/*
 * Does the host's part and no more: creates the plug-in as the front office does on loading it,
 * and disposes it when the front office closes.
 */
using Resto.Front.Api.MassaScalesPlugin;

using (new ScalePlugin())
{
}
