/*
 * Runs an interactive serial recovery from the console. It picks a catalogue product, chooses a
 * real serial port or an emulated board, and probes the chip through a flash engine. For non-erase
 * operations it resolves and stages a release into the local depot, then builds a plan, asks for a
 * typed sentence when the plan sets one, writes the plan and watches for a boot banner. RunAsync
 * drives these steps in that order and returns 0 or 1 as an exit code, while the private methods
 * are helpers it calls. One resolved home directory feeds the depot store, the flash log, fleet
 * memory, port roles and the key store.
 */
using System.Globalization;
using Conductor.Entitlement;
using Conductor.S2.Depot;
using Conductor.S2.Flash;

namespace Conductor.App;

/// <summary>
/// The built-in serial recovery: initial programming and rescue of a board the network cannot reach, without
/// Esphome.Flasher (GAP-133). One interrupted flash never bricks a board because running the same flow again is
/// always safe.
/// </summary>
public static class RecoveryFlow
{
    /// <summary>
    /// Step 5: land the verified release in the PC's depot (behind the entitlement gate) and name the target in
    /// flashable form. Every defect is a refusal in words - nothing is simplified away (DEC-27).
    /// </summary>
    private static async Task<RecoveryBundle?> ResolveBundleAsync(
        CatalogueProduct product,
        RecoveryFlowOptions options,
        FlashProbe probe,
        DepotStore store,
        EntitlementGate gate,
        TextWriter console,
        CancellationToken ct)
    {
        // The using declaration keeps the fetcher alive to the end of the method, so it is still
        // open while StageAsync runs below.
        using var fetcher = new HttpFetcher();
        var sync = new DepotSync(fetcher, store, gate);
        // Resolution can report problems alongside a found release, so every problem is printed
        // before the release itself is checked.
        var resolved = await RecoveryTargets
            .ResolveAsync(product, options.VersionTag, probe.Layout, sync, gate, ct).ConfigureAwait(false);
        foreach (var problem in resolved.Problems)
        {
            console.WriteLine($"Step 5  {problem}");
        }

        // With no release there is nothing to stage; the problems printed above are the operator's
        // only explanation, and RunAsync turns the null into exit code 1.
        if (resolved.Release is null)
        {
            return null;
        }

        var layoutNotice = resolved.LayoutNotice;
        if (layoutNotice is not null)
        {
            console.WriteLine($"        {layoutNotice} (DEC-35)");
        }

        var rollbackNotice = resolved.RollbackNotice;
        if (rollbackNotice is not null)
        {
            console.WriteLine($"        {rollbackNotice} (CON-UPD-04)");
            // Notes are shown only when a rollback notice exists, and only their first six lines;
            // TrimEnd strips a trailing carriage return, so notes written with CRLF line ends
            // print cleanly.
            if (!string.IsNullOrWhiteSpace(resolved.Release.Notes))
            {
                console.WriteLine("        Release notes for what you are moving to:");
                foreach (var line in resolved.Release.Notes.Split('\n').Take(6))
                {
                    console.WriteLine($"          {line.TrimEnd()}");
                }
            }
        }

        try
        {
            // Staging resolves the home directory again rather than reusing the store's, and
            // indents each of its progress lines under step 5.
            return await RecoveryTargets
                .StageAsync(product, resolved, store, sync, ConductorHome.Resolve(),
                    new Progress<string>(line => console.WriteLine($"        {line}")), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FileNotFoundException or InvalidDataException)
        {
            // Only these three exception types become a printed refusal and a null bundle; any
            // other exception propagates out of RunAsync.
            console.WriteLine($"Step 5  {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Every step that fails before the write prints its reason and returns 1; 0 means a completed
    /// write or a finished dry run.
    /// </summary>
    public static async Task<int> RunAsync(
        RecoveryFlowOptions options,
        TextReader input,
        TextWriter console,
        CancellationToken ct)
    {
        var home = ConductorHome.Resolve();
        var store = new DepotStore(home);
        var recoveryLog = new SerialFlashLog(home);
        var fleetMemory = new FleetMemory(home);
        console.WriteLine("Railwise Conductor - serial recovery");
        console.WriteLine("Nothing in this lane is one-way: any interrupted step is fixed by running it again.");
        console.WriteLine();

        // Step 1: the operator says what is on the bench.
        var catalogue = FirmwareCatalogue.BuiltIn;
        // A product folder given in the options skips the menu, and a folder missing from the
        // catalogue gets its own message below rather than "No product chosen."
        var product = options.ProductFolder is { } folder
            ? FirmwareCatalogue.ByFolder(catalogue, folder)
            : PickProduct(catalogue, input, console);
        if (product is null)
        {
            console.WriteLine(options.ProductFolder is { } missing
                ? $"No product '{missing}' is in the catalogue. --depot-status lists them."
                : "No product chosen.");
            return 1;
        }

        console.WriteLine($"Step 1  product: {product.Name} ({product.Folder})");
        console.WriteLine("Step 2  wiring (CON-REC-12):");
        console.WriteLine("  - Take the board OFF the layout bus; power it from its own supply.");
        console.WriteLine("  - 3.3 V adaptor logic ONLY - ESP32 pins are not 5 V tolerant.");
        console.WriteLine("  - Connect TX->RX, RX->TX, GND->GND. Leave the adaptor's power pin unconnected.");
        console.WriteLine("  - Per-product header photo cards arrive with the KIT-11 bench audit.");

        // Step 3: the port.
        IFlashEngine engine;
        string port;
        // The emulated board's text maps case-insensitively, for example "Legacy" to Legacy1280
        // and "corrupt" to Unknown; any other text becomes Missing. This path skips port picking,
        // the Enter wait, role recording and the boot-banner watch.
        if (options.FakeBoard is { } fake)
        {
            var layout = fake.ToLowerInvariant() switch
            {
                "legacy" or "legacy1280" => PartitionLayoutKind.Legacy1280,
                "1536" or "repart1536" => PartitionLayoutKind.Repart1536,
                "corrupt" => PartitionLayoutKind.Unknown,
                _ => PartitionLayoutKind.Missing,
            };
            engine = new EmulatedFlashEngine(layout);
            port = "EMU";
            console.WriteLine($"Step 3  port: emulated board ({fake}).");
        }
        else
        {
            var roles = new PortRoles(home);
            // The picker weighs the enumerated USB serial ports against remembered roles, the
            // scope-port flag and any explicit port; the candidates are printed before its
            // explanation.
            var picked = PortPicker.Pick(new WindowsUsbSerialEnumerator().Enumerate(), roles, options.CanScopePort, options.Port);
            foreach (var candidate in picked.Candidates)
            {
                console.WriteLine($"        seen: {candidate.Label}");
            }

            console.WriteLine($"Step 3  {picked.Explanation}");
            if (picked.Chosen is null)
            {
                console.WriteLine("        Name the lead explicitly: --port COMx");
                return 1;
            }

            port = picked.Chosen.Port;
            engine = FlashEngines.CreateDefault(out var engineName);
            console.WriteLine($"        engine: {engineName}");
            console.WriteLine("        A lead with the reset wires (DTR->IO0, RTS->EN) needs no buttons - just press Enter.");
            console.WriteLine("        Otherwise: hold the BOOT button, tap RESET, release BOOT - then press Enter here.");
            // A dry run does not wait for Enter here, so it cannot block on the boot-button step.
            if (!options.DryRun)
            {
                input.ReadLine();
            }
        }

        var progress = new Progress<string>(console.WriteLine);

        // Step 4: what is there, and does the operator still mean this board.
        FlashProbe probe;
        try
        {
            // A probe failure of either type ends the run with 1 before anything is planned or
            // written.
            probe = await engine.ProbeAsync(port, progress, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is FlashEngineException or InvalidOperationException)
        {
            console.WriteLine($"Step 4  the loader did not answer: {ex.Message}");
            return 1;
        }

        console.WriteLine($"Step 4  chip {probe.Chip}, MAC {Convert.ToHexString(probe.Mac)}, layout {probe.Layout}.");
        // Only a real port that answered the loader is recorded as a programming lead; the
        // emulated "EMU" port never is.
        if (options.FakeBoard is null)
        {
            // This lead answered a loader, so it earns the programming role (CON-REC-02).
            new PortRoles(home).Record(port, PortRole.Programming);
        }

        // The board is matched by its MAC tail. The shown name prefers a non-empty Location, then
        // Hostname, so a board with an empty Location and a null Hostname prints as "an unnamed
        // board".
        var remembered = fleetMemory.ByMacTail(probe.MacTail);
        if (remembered is not null)
        {
            var called = remembered.Location is { Length: > 0 } place ? place : remembered.Hostname ?? "an unnamed board";
            console.WriteLine($"        This is the board you call \"{called}\" - last seen alive {remembered.LastSeen}.");
            // A product mismatch only warns; the flow carries on with the product the operator
            // picked.
            if (remembered.ProductId != product.Id)
            {
                console.WriteLine($"        CAUTION: the fleet remembers it as {S2ProductName(remembered.ProductId)}, not {product.Name}.");
                console.WriteLine("        A mis-pick costs nothing permanent, but check before continuing.");
            }
        }

        // Step 5: the release, verified, unzipped and cut to flash regions - all without the wire.
        var gate = new EntitlementGate(LoadKey(home));
        RecoveryBundle? bundle = null;
        // Erase-only operations need no release, so the depot and network are never touched and
        // Build receives a null bundle.
        if (!RecoveryPlanner.ErasesOnly(options.Operation))
        {
            bundle = await ResolveBundleAsync(product, options, probe, store, gate, console, ct).ConfigureAwait(false);
            if (bundle is null)
            {
                return 1;
            }
        }

        RecoveryPlan plan;
        try
        {
            // Build signals a plan that cannot be made for this operation, layout and bundle with
            // InvalidOperationException, which is reported under step 5.
            plan = RecoveryPlanner.Build(options.Operation, probe.Layout, bundle);
        }
        catch (InvalidOperationException unbuildable)
        {
            console.WriteLine($"Step 5  {unbuildable.Message}");
            return 1;
        }

        console.WriteLine($"Step 5  plan for {plan.Operation}" +
            (plan.CrossesLayout ? " (cross-layout: the partition table is rewritten)" : "") + ":");
        console.Write(plan.Describe());
        console.WriteLine(plan.PreservesSettings
            ? "        Settings survive: the NVS region is deliberately not touched."
            : "        Settings do NOT survive this operation.");

        // A null sentence means the plan needs no confirmation.
        var phrase = plan.ConfirmationSentence;
        if (phrase is not null)
        {
            console.WriteLine($"        This is destructive. Type exactly: {phrase}");
            // A confirmation passed in the options takes precedence over reading a line. The text
            // is trimmed and compared ordinally, so case matters, and end of input yields null,
            // which never matches.
            var typed = (options.Confirmation ?? input.ReadLine())?.Trim();
            if (!string.Equals(typed, phrase, StringComparison.Ordinal))
            {
                console.WriteLine("        Not confirmed. Nothing was written.");
                return 1;
            }
        }

        // The dry-run exit comes after the confirmation, so a destructive plan still demands its
        // sentence in a dry run.
        if (options.DryRun)
        {
            console.WriteLine("Dry run: stopped before the wire. The plan above is exactly what would be written.");
            return 0;
        }

        // The layout is captured as text before the write because the probe describes the board as
        // it was.
        var layoutBefore = probe.Layout.ToString();
        // The usage event opened here is closed by Failed if the write throws or by Done after
        // logging.
        var usage = UsageEvents.Begin("recovery", "complete",
            new Dictionary<string, string> { ["product"] = product.Folder, ["op"] = plan.Operation.ToString(), ["via"] = "command-line" });
        try
        {
            await engine.ExecuteAsync(port, plan, progress, ct).ConfigureAwait(false);
        }
        catch (FlashEngineException failed)
        {
            // A failed write is still logged, with outcome "failed" and the engine's message as
            // detail.
            usage.Failed("write-failed");
            console.WriteLine(failed.Message);
            RecoveryFlow.Log(recoveryLog, options, product, probe, plan, layoutBefore, "failed", failed.Message);
            return 1;
        }

        await engine.ResetAsync(port, ct).ConfigureAwait(false);
        console.WriteLine("Step 6  written. Press RESET on the board (or power-cycle it) to boot.");

        // Step 7: success needs the board to announce a version, not just accept a connection (CON-REC-08).
        var outcome = "ok";
        if (options.FakeBoard is null)
        {
            console.WriteLine("        Watching the serial line for the boot banner (15 s)...");
            try
            {
                // The watch lasts 15 seconds. If the port cannot be reopened, this is only printed
                // and the outcome stays "ok".
                var witness = await BootBannerWatch.WatchAsync(port, TimeSpan.FromSeconds(15), progress, ct).ConfigureAwait(false);
                console.WriteLine($"        {witness.Describe()}");
                if (witness.SawApplication)
                {
                    outcome = "verified";
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                console.WriteLine($"        Could not reopen the port to watch the boot: {ex.Message}");
            }
        }

        RecoveryFlow.Log(recoveryLog, options, product, probe, plan, layoutBefore, outcome, string.Empty);
        usage.Done(outcome, new Dictionary<string, string>
        {
            ["layout"] = plan.LeavesBoardBlank ? "none" : plan.TargetLayout.ManifestId,
        });
        console.WriteLine($"Logged to {recoveryLog.FilePath}.");
        if (plan.LeavesBoardBlank)
        {
            console.WriteLine($"Done: {product.Name} is now blank. Nothing is installed on it,");
            console.WriteLine("      so it will not start up and cannot be reached over the network.");
            console.WriteLine("      Install a version over the programming lead to bring it back.");
        }
        else
        {
            // Without a bundle the message falls back to naming the operation, since there is no
            // version to show.
            console.WriteLine(plan.Bundle is { } installed
                ? $"Done: {product.Name} at V{installed.Version} on the {plan.TargetLayout.ManifestId} layout."
                : $"Done: {plan.Operation} on {product.Name}.");
        }

        return 0;
    }

    private static CatalogueProduct? PickProduct(
        IReadOnlyList<CatalogueProduct> products, TextReader input, TextWriter console)
    {
        console.WriteLine("Which board is on the bench? (photographs arrive with the wiring cards)");
        for (var i = 0; i < products.Count; i++)
        {
            console.WriteLine($"  {i + 1,2}. {products[i].Name}");
        }

        console.Write("Number: ");
        // Menu numbers are 1-based, so typing "2" returns products[1]. "0", a number past the end,
        // non-numeric text and end of input (a null line) all return null.
        return int.TryParse(input.ReadLine(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var choice)
               && choice >= 1 && choice <= products.Count
            ? products[choice - 1]
            : null;
    }

    private static void Log(
        SerialFlashLog log,
        RecoveryFlowOptions options,
        CatalogueProduct product,
        FlashProbe probe,
        RecoveryPlan plan,
        string layoutBefore,
        string outcome,
        string detail)
    {
        log.Append(new SerialFlashRecord
        {
            Timestamp = SerialFlashLog.Timestamp(),
            Operation = plan.Operation.ToString(),
            Product = product.Folder,
            Mac = string.Join(':', probe.Mac.Select(b => b.ToString("x2", CultureInfo.InvariantCulture))),
            LayoutBefore = layoutBefore,
            LayoutAfter = plan.TargetLayout.ManifestId,
            Version = plan.Bundle?.Version,
            Outcome = outcome,
            Detail = detail,
        });
    }

    private static string S2ProductName(int id) =>
        FirmwareCatalogue.ById(FirmwareCatalogue.BuiltIn, id)?.Name ?? $"product {id}";

    private static VerifiedOwnerKey? LoadKey(string home) =>
        new KeyStore(home, new DpapiProtector()).Load(DateOnly.FromDateTime(DateTime.UtcNow), out _);
}
