/*
 * Groups the install layout, release source, release info, user choices and executable directory
 * into one record passed around during setup.
 */
namespace VelleTia.Setup;

internal sealed record SetupContext(InstallLayout Layout,
                                    ReleaseSource Source,
                                    ReleaseInfo Release,
                                    SetupChoices Choices,
                                    string ExeDirectory);
