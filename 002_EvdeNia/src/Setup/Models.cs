/*
 * Defines a message-only exception and an immutable record of zip, version and signed flag.
 */
using System;
using System.Text.Json.Serialization;

namespace EvdeNia.Setup;

internal sealed class SetupException(string message) : Exception(message);

internal sealed record HostZip(string Zip, string Version, bool Signed);
