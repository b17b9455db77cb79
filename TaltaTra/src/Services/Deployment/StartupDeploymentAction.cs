/*
 * Actions a startup deployment check can choose: continue, redirect, install, or block.
 */
namespace TaltaTra.Services.Deployment;

internal enum StartupDeploymentAction
{
    Continue,
    Redirect,
    Install,
    Block
}
