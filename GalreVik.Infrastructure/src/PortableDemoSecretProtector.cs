/*
 * The protector of a portable copy: its key file lies in the portable data root, so the secrets
 * travel with the copy to any PC and go with it when the demo is wiped.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Infrastructure.Security;

namespace GalreVik.Infrastructure;

/// <summary>Not bound to the machine: the key is <c>&lt;Root&gt;/protector.key</c>, outside Data, so backups do not carry it.</summary>
public sealed class PortableDemoSecretProtector(IAppPaths paths) : KeyFileSecretProtector(Path.Combine(paths.Root, "protector.key"));
