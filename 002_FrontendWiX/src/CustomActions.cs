/*
 * Exposes the installer's custom actions as static entry points. Each one wraps the session in a
 * new WixContext, passes that context to a core service, and converts the service's result with
 * ToActionResult. No state carries over between actions, because every call builds its own context
 * and service objects.
 */
using Microsoft.Deployment.WindowsInstaller;
using Frontend.WiX.Core.Services;

namespace Frontend.WiX
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult EnsureMoonshotComputer(Session session)
        {
            var ctx = new WixContext(session);
            var svc = new MoonshotService();
            return svc.EnsureMoonshotDevice(ctx).ToActionResult();
        }

        [CustomAction]
        public static ActionResult EnsureSameBundleFamily(Session session)
        {
            var ctx = new WixContext(session);
            var svc = new BundleService();
            return svc.EnsureSameBundleFamily(ctx).ToActionResult();
        }

        [CustomAction]
        public static ActionResult UninstallOldHello(Session session)
        {
            var ctx = new WixContext(session);
            var svc = new LeftoversService();
            return svc.RemoveOldHelloBundle(ctx).ToActionResult();
        }

        /// <summary>
        /// This action and UninstallOldHello each build their own LeftoversService instance.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveTobiiFolders(Session session)
        {
            var ctx = new WixContext(session);
            var svc = new LeftoversService();
            return svc.RemoveTobiiFolders(ctx).ToActionResult();
        }

        [CustomAction]
        public static ActionResult FixTobiiFileAndFolderPermissions(Session session)
        {
            var ctx = new WixContext(session);
            // This service comes from the context, not from a new object, because WixContext
            // builds it with a reference back to that same context.
            var fs = ctx.FileSystemService;
            return fs.FixTobiiFileAndFolderPermissions().ToActionResult();
        }
    }
}
