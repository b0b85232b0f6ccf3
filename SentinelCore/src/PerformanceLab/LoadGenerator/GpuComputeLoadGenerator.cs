using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Sentinel.Core.PerformanceLab.LoadGenerator;

/// <summary>
/// Generateur de charge GPU interne (Direct3D 11 Compute Shader / Vortice.Windows) specifique au
/// mode Performance Lab.
///
/// - Chaque echec est classe dans un stage precis : chargement de Vortice/SharpGen, adaptateur DXGI,
///   D3D11CreateDevice, compilation des shaders, boucle worker - et expose via <see cref="GetDiagnostics"/> ;
/// - <see cref="Stop"/> joint le thread de dispatch avec un delai borne.
///
/// Workloads :
/// - Core    : shader synthetique a 64 iterations ;
/// - Memory  : shader a acces memoire ;
/// - Mixed   : les deux dispatches.
/// Le batch s'ajuste via <see cref="GpuLoadRegulator"/> vers une fenetre 90-95 % observee.
/// </summary>
public sealed class GpuComputeLoadGenerator : IGpuLoadGenerator, IDisposable
{
    /// <summary>
    /// This is the starting dispatch count per workload, restored on every Start before regulation
    /// adjusts it.
    /// </summary>
    private const int InitialBatch = 4;

    /// <summary>
    /// The element count of the Memory data buffer. At 16 bytes each it sizes the 16 MiB buffer and
    /// is also passed to the shader.
    /// </summary>
    private const int MemoryElementCount = 1048576;

    /// <summary>Nombre d'iterations passe au shader Core.</summary>
    private const int CoreShaderIterations = 64;

    private readonly Lazy<bool> _initialization;

    private Vortice.Direct3D11.ID3D11Device? _device;
    private Vortice.Direct3D11.ID3D11DeviceContext? _context;
    private Vortice.Direct3D11.ID3D11ComputeShader? _coreShader;
    private Vortice.Direct3D11.ID3D11ComputeShader? _memoryShader;
    private Vortice.Direct3D11.ID3D11Buffer? _coreResultBuffer;
    private Vortice.Direct3D11.ID3D11UnorderedAccessView? _coreUav;
    private Vortice.Direct3D11.ID3D11Buffer? _memoryDataBuffer;
    private Vortice.Direct3D11.ID3D11UnorderedAccessView? _memoryUav;
    private Vortice.Direct3D11.ID3D11Buffer? _coreParamsBuffer;
    private Vortice.Direct3D11.ID3D11Buffer? _memoryParamsBuffer;

    private Thread? _worker;
    private volatile bool _running;
    private volatile bool _paused;
    private volatile string _statusReason = "Non demarre.";
    private volatile GpuLoadWorkloadKind _workload;

    /// <summary>
    /// These are written by ReportObservedLoad from another thread without synchronization. The
    /// worker reads whatever values are current at each regulation pass.
    /// </summary>
    private double? _lastObservedLoadPercent;
    private DateTime? _lastObservedSampleTimestampUtc;
    private DateTime? _lastRegulatedSampleTimestampUtc;
    private DateTime _lastRegulationUtc = DateTime.MinValue;
    private int _coreBatch = InitialBatch;
    private int _memoryBatch = InitialBatch;

    /// <summary>
    /// This is replaced as a whole snapshot, never mutated, so readers always see a consistent
    /// record.
    /// </summary>
    private GpuLoadGeneratorDiagnostics _diagnostics;

    private readonly object _sync = new();

    private static readonly TimeSpan RegulationInterval = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan WorkerJoinTimeout = TimeSpan.FromSeconds(5);

    public GpuComputeLoadGenerator()
    {
        _diagnostics = new GpuLoadGeneratorDiagnostics(
            IsAvailable: false,
            Stage: "NotStarted",
            AdapterDescription: null,
            VendorId: null,
            DeviceId: null,
            IsSoftwareAdapter: null,
            FeatureLevel: null,
            HResult: null,
            ExceptionType: null,
            ExceptionMessage: null,
            Reason: _statusReason);
        _initialization = new Lazy<bool>(TryInitializeDeviceSafe);
    }

    /// <summary>
    /// Initialise le device D3D11 et les ressources des deux workloads (premier appel seulement).
    /// Une exception pendant l'evaluation est enregistree et rend False.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            try
            {
                // Lazy in its default thread-safe mode runs TryInitializeDeviceSafe once and
                // caches the result. A failed initialization therefore stays false for the
                // lifetime of this instance.
                return _initialization.Value;
            }
            catch (Exception ex)
            {
                // Reached only if the factory itself throws. Lazy then caches that exception, so
                // every later read records the same failure again.
                RecordFailure("IsAvailable", ex);
                return false;
            }
        }
    }

    public bool IsRunning => _running;
    public bool IsActive => _running && !_paused;
    public string StatusReason => _statusReason;

    /// <summary>Retourne le dernier instantane de diagnostic publie.</summary>
    public GpuLoadGeneratorDiagnostics GetDiagnostics() => _diagnostics;

    /// <summary>
    /// Demarre le thread de dispatch pour le workload donne.
    /// </summary>
    /// <param name="kind">Type de charge GPU cible.</param>
    /// <param name="reason">Raison du resultat (statut courant).</param>
    /// <returns>True si la charge GPU a demarre ; False si deja active, indisponible ou en echec.</returns>
    public bool Start(GpuLoadWorkloadKind kind, out string reason)
    {
        lock (_sync)
        {
            if (_running)
            {
                reason = "Generateur deja actif.";
                return false;
            }

            // On the first call this performs the full device initialization while holding _sync.
            if (!IsAvailable)
            {
                reason = _statusReason;
                return false;
            }

            try
            {
                _workload = kind;
                _paused = false;
                // The batches and regulation history reset on each start, so a new run begins at 4
                // dispatches per workload rather than at the previous run's tuned size.
                _coreBatch = InitialBatch;
                _memoryBatch = InitialBatch;
                _lastObservedLoadPercent = null;
                _lastObservedSampleTimestampUtc = null;
                _lastRegulatedSampleTimestampUtc = null;
                _lastRegulationUtc = DateTime.MinValue;
                // _running is set before the thread starts because WorkerLoop exits at once while
                // it is false.
                _running = true;

                _worker = new Thread(WorkerLoop)
                {
                    IsBackground = true,
                    Name = "Sentinel.GpuLoadGenerator",
                };
                _worker.Start();
                _statusReason = $"Charge de test Sentinel : active ({kind}).";
                reason = _statusReason;
                return true;
            }
            catch (Exception ex)
            {
                _running = false;
                RecordFailure("StartWorkload", ex);
                reason = _statusReason;
                return false;
            }
        }
    }

    /// <summary>Change le workload actif sans redemarrer; silencieux si le generateur est arrete.</summary>
    /// <param name="kind">Type de charge GPU a dispatcher.</param>
    public void SwitchWorkload(GpuLoadWorkloadKind kind)
    {
        if (!_running)
        {
            return;
        }

        // The worker reads the new value at the start of its next pass.
        _workload = kind;
    }

    /// <summary>Suspend le dispatch sans liberer les ressources GPU; no-op si le generateur est arrete.</summary>
    public void Pause()
    {
        if (_running)
        {
            _paused = true;
        }
    }

    /// <summary>Reprend le dispatch apres <see cref="Pause"/>; no-op si le generateur est arrete.</summary>
    public void Resume()
    {
        if (_running)
        {
            _paused = false;
        }
    }

    /// <summary>
    /// Reports the most recent GPU load as observed by the measurement adapter; the regulator uses it
    /// together with its sample timestamp to adjust the dispatch batch.
    /// </summary>
    /// <param name="gpuLoadPercent">Charge GPU observee en pourcentage, ou null si non dispo.</param>
    /// <param name="sampleTimestampUtc">Horodatage UTC de l'echantillon.</param>
    public void ReportObservedLoad(double? gpuLoadPercent, DateTime? sampleTimestampUtc = null)
    {
        _lastObservedLoadPercent = gpuLoadPercent;
        // When the timestamp is null, the age in the status text is shown as NaN.
        _lastObservedSampleTimestampUtc = sampleTimestampUtc;
    }

    /// <summary>
    /// Arrete la charge de facon BORNEE : le thread de dispatch est joint avec un delai maximal.
    /// </summary>
    public void Stop()
    {
        Thread? worker;
        lock (_sync)
        {
            // Proceeds when a worker reference remains even though _running is false. This covers
            // a loop that ended on its own after a failure.
            if (!_running && _worker is null)
            {
                return;
            }

            _running = false;
            worker = _worker;
            _worker = null;
        }

        // The join happens outside the lock, so a worker that is blocked cannot hold up callers of
        // Start. If the 5 s timeout expires the thread is abandoned; it is a background thread and
        // will not keep the process alive.
        worker?.Join(WorkerJoinTimeout);
        _statusReason = "Charge de test arretee.";
    }

    /// <summary>Arrete le generateur et libere toutes les ressources GPU : contexte D3D11, device, shaders, buffers.</summary>
    public void Dispose()
    {
        // The worker must be stopped before the context is disposed, otherwise a dispatch could
        // run on a released context. The join is bounded, though, so a worker still running after
        // the timeout may overlap with the release.
        Stop();
        lock (_sync)
        {
            ReleaseGpuResources();
            _context?.Dispose();
            _context = null;
            _device?.Dispose();
            _device = null;
        }
    }

    /// <summary>Wrapper defensif autour de <see cref="TryInitializeDevice"/> : capture les echecs de chargement sans faire planter.</summary>
    private bool TryInitializeDeviceSafe()
    {
        try
        {
            return TryInitializeDevice();
        }
        catch (Exception ex)
        {
            // Capture the load failure (the root cause is recorded by RecordFailure)
            // instead of failing silently.
            RecordFailure("VorticeOrSharpGenLoad", ex);
            // Any resources created before the throw are released here, because
            // TryInitializeDevice's own catch never runs for exceptions raised outside its try
            // block.
            ReleaseGpuResources();
            return false;
        }
    }

    /// <summary>Selectionne un adaptateur GPU materiel via DXGI et cree le device D3D11 + les ressources des shaders.</summary>
    /// <returns>True si le device et les ressources sont operationnels; sinon False avec _statusReason renseigne par etape.</returns>
    private bool TryInitializeDevice()
    {
        (Vortice.DXGI.IDXGIAdapter1? selectedAdapter, Vortice.DXGI.AdapterDescription1 selectedDescription, bool hardwareAdapterFound)
            = SelectRealGpuAdapter();

        using Vortice.DXGI.IDXGIAdapter1? serviceableAdapter = selectedAdapter;
        // Reached when no non-software adapter exists or when enumeration threw. In the latter
        // case DXGI has already been recorded, and this call overwrites it.
        if (!hardwareAdapterFound)
        {
            RecordFailure("AdapterSelection", "Aucun adaptateur GPU materiel (non logiciel) trouve via DXGI.");
            return false;
        }

        try
        {
            // Only 11_0 is requested, so devices limited to lower feature levels fail creation
            // rather than degrading.
            var featureLevels = new[]
            {
                Vortice.Direct3D.FeatureLevel.Level_11_0,
            };

            var createResult = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
                serviceableAdapter,
                Vortice.Direct3D.DriverType.Unknown,
                Vortice.Direct3D11.DeviceCreationFlags.None,
                featureLevels,
                out var device,
                out var achievedFeatureLevel,
                out var context);

            if (createResult.Failure || device is null || context is null)
            {
                RecordFailure(
                    "D3D11CreateDevice",
                    $"D3D11CreateDevice a echoue (HRESULT=0x{createResult.Code:X8}) " +
                    $"pour l'adaptateur '{selectedDescription.Description}'.",
                    hresult: createResult.Code,
                    adapterDescription: selectedDescription.Description,
                    vendorId: selectedDescription.VendorId,
                    deviceId: selectedDescription.DeviceId,
                    isSoftwareAdapter: (selectedDescription.Flags & Vortice.DXGI.AdapterFlags.Software) != 0);
                return false;
            }
            else
            {
                // These are stored before resource creation, so a later failure leaves the device
                // alive until Dispose.
                _device = device;
                _context = context;
            }
            var featureLevelText = achievedFeatureLevel.ToString();

            // Core is created before Memory, and the short-circuit skips Memory when Core fails.
            // Either failure releases every shader and buffer made so far. The device and context
            // stay assigned.
            if (!TryCreateCoreResources(device, selectedDescription, featureLevelText) ||
                !TryCreateMemoryResources(device, selectedDescription, featureLevelText))
            {
                // Resources partially created before the failing step must not leak.
                ReleaseGpuResources();
                return false;
            }

            _diagnostics = new GpuLoadGeneratorDiagnostics(
                IsAvailable: true,
                Stage: "Ready",
                AdapterDescription: selectedDescription.Description,
                VendorId: selectedDescription.VendorId,
                DeviceId: selectedDescription.DeviceId,
                IsSoftwareAdapter: (selectedDescription.Flags & Vortice.DXGI.AdapterFlags.Software) != 0,
                FeatureLevel: featureLevelText,
                HResult: 0,
                ExceptionType: null,
                ExceptionMessage: null,
                Reason: "Generateur de charge GPU interne disponible.");
            _statusReason = _diagnostics.Reason;

            return true;
        }
        catch (Exception ex)
        {
            RecordFailure("D3D11CreateDevice", ex,
                adapterDescription: selectedDescription.Description,
                vendorId: selectedDescription.VendorId,
                deviceId: selectedDescription.DeviceId,
                isSoftwareAdapter: (selectedDescription.Flags & Vortice.DXGI.AdapterFlags.Software) != 0);
            ReleaseGpuResources();
            return false;
        }
    }

    /// <summary>Enumere les adaptateurs DXGI non logiciels (priorise NVIDIA/AMD).</summary>
    /// <returns>Tuple (adapter peut etre null, description, found). Le caller dispose l'IDXGIAdapter1 retourne.</returns>
    private (Vortice.DXGI.IDXGIAdapter1? Adapter, Vortice.DXGI.AdapterDescription1 Description, bool Found) SelectRealGpuAdapter()
    {
        try
        {
            using var factory = Vortice.DXGI.DXGI.CreateDXGIFactory1<Vortice.DXGI.IDXGIFactory1>();
            Vortice.DXGI.IDXGIAdapter1? selectedAdapter = null;
            Vortice.DXGI.AdapterDescription1 selectedDescription = default;
            var preferredVendorHeld = false;
            uint adapterIndex = 0;

            // Enumeration stops at the first index that fails or yields null. Each adapter seen is
            // either kept or disposed in this pass, so none leaks.
            while (factory.EnumAdapters1(adapterIndex, out var adapter).Success && adapter is not null)
            {
                var description = adapter.Description1;
                if ((description.Flags & Vortice.DXGI.AdapterFlags.Software) != 0)
                {
                    adapter.Dispose();
                    adapterIndex++;
                    continue;
                }

                // Prefer a well-known vendor (NVIDIA/AMD) over an arbitrary
                // non-software device that may enumerate first.
                var preferredVendor =
                    description.VendorId == GpuLoadGeneratorDiagnostics.NvidiaVendorId ||
                    description.VendorId == GpuLoadGeneratorDiagnostics.AmdVendorId;

                // Replacement happens when nothing is held yet, or when a preferred vendor appears
                // before one has been latched. Once a preferred adapter is kept, later adapters
                // are disposed, so the first preferred adapter in enumeration order wins.
                if (selectedAdapter is null || (preferredVendor && !preferredVendorHeld))
                {
                    selectedAdapter?.Dispose();
                    selectedAdapter = adapter;
                    selectedDescription = description;
                    // This flag only records whether the held adapter is from a preferred vendor.
                    // It stops any later preferred adapter from displacing the one already kept.
                    // The value returned to the caller is recomputed from selectedAdapter alone.
                    preferredVendorHeld = preferredVendor;
                }
                else
                {
                    adapter.Dispose();
                }

                adapterIndex++;
            }

            // Any non-software adapter counts as found, whatever its vendor. Ownership of the
            // returned adapter passes to the caller, and every other enumerated adapter has
            // already been disposed.
            return selectedAdapter is null
                ? (null, default, false)
                : (selectedAdapter, selectedDescription, true);
        }
        catch (Exception ex)
        {
            RecordFailure("DXGI", ex);
            return (null, default, false);
        }
    }

    /// <summary>Compile le shader Memory depuis la ressource embarquee, puis cree le buffer de donnees, son UAV et le constant buffer.</summary>
    /// <param name="device">D3D11 device valide retourne par TryInitializeDevice.</param>
    /// <param name="description">Description GPU validee pour les diagnostics d'erreur.</param>
    /// <returns>True si la compilation et la creation des ressources reussissent; False si la ressource manque ou si la compilation echoue.</returns>
    private bool TryCreateMemoryResources(Vortice.Direct3D11.ID3D11Device device, Vortice.DXGI.AdapterDescription1 description, string featureLevelText)
    {
        var shaderSource = ReadEmbeddedShader("MemoryWorkload.hlsl");
        if (shaderSource is null)
        {
            RecordFailure("ShaderResourceMemory", "Shader Memory introuvable (ressource embarquee manquante : Sentinel.Core.PerformanceLab.LoadGenerator.Shaders.MemoryWorkload.hlsl).",
                adapterDescription: description.Description,
                vendorId: description.VendorId,
                deviceId: description.DeviceId);
            return false;
        }

        ReadOnlyMemory<byte> bytecode;
        try
        {
            // Compilation uses the cs_5_0 profile, which requires the feature level 11_0 requested
            // at device creation.
            bytecode = Vortice.D3DCompiler.Compiler.Compile(
                shaderSource,
                "CSMain",
                "MemoryWorkload.hlsl",
                "cs_5_0",
                Vortice.D3DCompiler.ShaderFlags.None,
                Vortice.D3DCompiler.EffectFlags.None);
        }
        catch (Exception ex)
        {
            RecordFailure("D3DCompileMemory", ex, adapterDescription: description.Description, vendorId: description.VendorId, deviceId: description.DeviceId);
            return false;
        }

        _memoryShader = device.CreateComputeShader(bytecode.Span, null);

        // 16 Mo : MemoryElementCount elements de 16 octets.
        const uint MemoryBufferBytes = 16u * 1024u * 1024u;
        _memoryDataBuffer = device.CreateBuffer(
            new Vortice.Direct3D11.BufferDescription
            {
                ByteWidth = MemoryBufferBytes,
                Usage = Vortice.Direct3D11.ResourceUsage.Default,
                BindFlags = Vortice.Direct3D11.BindFlags.UnorderedAccess,
                MiscFlags = Vortice.Direct3D11.ResourceOptionFlags.BufferStructured,
                StructureByteStride = 16u,
            });
        _memoryUav = device.CreateUnorderedAccessView(
            _memoryDataBuffer,
            new Vortice.Direct3D11.UnorderedAccessViewDescription
            {
                Format = Vortice.DXGI.Format.Unknown,
                ViewDimension = Vortice.Direct3D11.UnorderedAccessViewDimension.Buffer,
                Buffer = new Vortice.Direct3D11.BufferUnorderedAccessView
                {
                    FirstElement = 0,
                    NumElements = MemoryElementCount,
                    Flags = Vortice.Direct3D11.BufferUnorderedAccessViewFlags.None,
                },
            });
        _memoryParamsBuffer = device.CreateBuffer(
            new Vortice.Direct3D11.BufferDescription
            {
                ByteWidth = 16u,
                Usage = Vortice.Direct3D11.ResourceUsage.Dynamic,
                BindFlags = Vortice.Direct3D11.BindFlags.ConstantBuffer,
                CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Write,
            });

        return true;
    }

    /// <summary>Compile CoreWorkload.hlsl, puis cree le buffer de resultat, son UAV et le constant buffer.</summary>
    /// <param name="device">D3D11 device valide retourne par TryInitializeDevice.</param>
    /// <param name="description">Description GPU validee pour les diagnostics d'erreur.</param>
    /// <returns>True si les ressources Core sont creees; sinon False avec _statusReason/stage renseignes.</returns>
    private bool TryCreateCoreResources(Vortice.Direct3D11.ID3D11Device device, Vortice.DXGI.AdapterDescription1 description, string featureLevelText)
    {
        var shaderSource = ReadEmbeddedShader("CoreWorkload.hlsl");
        if (shaderSource is null)
        {
            RecordFailure("ShaderResourceCore", "Shader Core introuvable (ressource embarquee manquante : Sentinel.Core.PerformanceLab.LoadGenerator.Shaders.CoreWorkload.hlsl).",
                adapterDescription: description.Description,
                vendorId: description.VendorId,
                deviceId: description.DeviceId);
            return false;
        }

        ReadOnlyMemory<byte> bytecode;
        try
        {
            bytecode = Vortice.D3DCompiler.Compiler.Compile(
                shaderSource,
                "CSMain",
                "CoreWorkload.hlsl",
                "cs_5_0",
                Vortice.D3DCompiler.ShaderFlags.None,
                Vortice.D3DCompiler.EffectFlags.None);
        }
        catch (Exception ex)
        {
            RecordFailure("D3DCompileCore", ex, adapterDescription: description.Description, vendorId: description.VendorId, deviceId: description.DeviceId);
            return false;
        }

        _coreShader = device.CreateComputeShader(bytecode.Span, null);
        _coreResultBuffer = device.CreateBuffer(
            new Vortice.Direct3D11.BufferDescription
            {
                ByteWidth = 4096u,
                Usage = Vortice.Direct3D11.ResourceUsage.Default,
                BindFlags = Vortice.Direct3D11.BindFlags.UnorderedAccess,
                MiscFlags = Vortice.Direct3D11.ResourceOptionFlags.BufferStructured,
                StructureByteStride = sizeof(uint),
            });
        _coreUav = device.CreateUnorderedAccessView(
            _coreResultBuffer,
            new Vortice.Direct3D11.UnorderedAccessViewDescription
            {
                Format = Vortice.DXGI.Format.Unknown,
                ViewDimension = Vortice.Direct3D11.UnorderedAccessViewDimension.Buffer,
                Buffer = new Vortice.Direct3D11.BufferUnorderedAccessView
                {
                    FirstElement = 0,
                    NumElements = 1024,
                    Flags = Vortice.Direct3D11.BufferUnorderedAccessViewFlags.None,
                },
            });
        _coreParamsBuffer = device.CreateBuffer(
            new Vortice.Direct3D11.BufferDescription
            {
                ByteWidth = 16u,
                Usage = Vortice.Direct3D11.ResourceUsage.Dynamic,
                BindFlags = Vortice.Direct3D11.BindFlags.ConstantBuffer,
                CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Write,
            });

        return true;
    }

    /// <summary>Lit le source HLSL embarque dans l'assembly.</summary>
    /// <param name="fileName">Nom du fichier shader.</param>
    /// <returns>Le source du shader, ou null si la ressource est absente.</returns>
    private static string? ReadEmbeddedShader(string fileName)
    {
        var assembly = typeof(GpuComputeLoadGenerator).Assembly;
        var resourceName = "Sentinel.Core.PerformanceLab.LoadGenerator.Shaders." + fileName;
        using Stream? stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Enregistre un echec classe (stage + adaptateur) dans les diagnostics et le statusReason.</summary>
    /// <param name="stage">Etape d'echec (DXGI, D3D11CreateDevice, D3DCompileCore, WorkerDispatchLoop...).</param>
    /// <param name="exception">Exception associee; sa cause racine est enregistree, avec son HRESULT si COMException/ExternalException.</param>
    /// <param name="adapterDescription">Description adapter DXGI associee.</param>
    /// <param name="vendorId">Vendeur PCI.</param>
    /// <param name="deviceId">Device PCI.</param>
    /// <param name="isSoftwareAdapter">True si adapter software.</param>
    private void RecordFailure(
        string stage,
        Exception exception,
        string? adapterDescription = null,
        uint? vendorId = null,
        uint? deviceId = null,
        bool? isSoftwareAdapter = null)
    {
        // Record the ROOT cause so the diagnostic keeps saying what actually failed.
        var rootException = exception.GetBaseException();
        // The HRESULT is recorded only for COM and external exceptions; other exception types
        // leave it null.
        RecordFailure(
            stage,
            $"{rootException.GetType().Name}: {rootException.Message}",
            hresult: rootException is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException
                ? rootException.HResult
                : null,
            adapterDescription,
            vendorId,
            deviceId,
            isSoftwareAdapter,
            exceptionType: rootException.GetType().FullName,
            exceptionMessage: rootException.Message);
    }

    /// <summary>Publie un nouvel instantane de diagnostic en echec et met a jour le statusReason.</summary>
    private void RecordFailure(
        string stage,
        string reason,
        int? hresult = null,
        string? adapterDescription = null,
        uint? vendorId = null,
        uint? deviceId = null,
        bool? isSoftwareAdapter = null,
        string? exceptionType = null,
        string? exceptionMessage = null)
    {
        // Example: stage "DXGI" with reason "X" gives "[DXGI] X", which becomes both the
        // diagnostic reason and StatusReason.
        var formattedReason = $"[{stage}] {reason}";
        // Every failure publishes a new immutable snapshot with Available false, replacing any
        // earlier Ready snapshot as a whole.
        _diagnostics = new GpuLoadGeneratorDiagnostics(
            IsAvailable: false,
            Stage: stage,
            AdapterDescription: adapterDescription,
            VendorId: vendorId,
            DeviceId: deviceId,
            IsSoftwareAdapter: isSoftwareAdapter,
            FeatureLevel: null,
            HResult: hresult,
            ExceptionType: exceptionType,
            ExceptionMessage: exceptionMessage,
            Reason: formattedReason);
        _statusReason = formattedReason;
    }

    /// <summary>
    /// Worker thread: dispatches the selected workload (<see cref="_workload"/>, changed
    /// by <see cref="SwitchWorkload"/>) and regulates the batch (<see cref="Regulate"/>).
    /// Any exception stops the generator and is recorded under the WorkerDispatchLoop stage.
    /// </summary>
    private void WorkerLoop()
    {
        try
        {
            while (_running)
            {
                if (_paused)
                {
                    // Pausing polls every 50 ms instead of blocking, so Stop or Resume is noticed
                    // within about one sleep.
                    Thread.Sleep(50);
                }
                else
                {
                    // The workload is read once per iteration, so a concurrent SwitchWorkload
                    // takes effect on the next pass and never splits one pass between two
                    // workloads.
                    var workload = _workload;
                    if (workload is GpuLoadWorkloadKind.Core or GpuLoadWorkloadKind.Mixed)
                    {
                        DispatchCore(_coreBatch);
                    }

                    if (workload is GpuLoadWorkloadKind.Memory or GpuLoadWorkloadKind.Mixed)
                    {
                        DispatchMemory(_memoryBatch);
                    }

                    Regulate();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the loop and clears _running, so IsRunning reports the stop.
            // _worker still references the dead thread, and Stop clears it.
            RecordFailure("WorkerDispatchLoop", ex);
            _running = false;
        }
    }

    /// <summary>
    /// Ajuste les batchs Core/Memory via <see cref="GpuLoadRegulator"/> au plus toutes les 400 ms
    /// et publie le statut lorsqu'une correction a eu lieu.
    /// </summary>
    private void Regulate()
    {
        var now = DateTime.UtcNow;
        // Throttles regulation to one pass per 400 ms. The worker calls Regulate after every
        // batch, so without this gate the batches would change faster than load samples could
        // reflect. DateTime.MinValue makes the first pass always run.
        if (now - _lastRegulationUtc < RegulationInterval)
        {
            return;
        }

        _lastRegulationUtc = now;

        var result = GpuLoadRegulator.Apply(
            _coreBatch,
            _memoryBatch,
            _lastObservedLoadPercent,
            _lastObservedSampleTimestampUtc,
            _lastRegulatedSampleTimestampUtc);
        // Keeps the timestamp of the last sample the regulator consumed, even when nothing was
        // corrected. This lets the regulator tell a fresh sample from one it has already used.
        _lastRegulatedSampleTimestampUtc = result.LastRegulatedSampleTimestampUtc;

        if (!result.Corrected)
        {
            return;
        }

        _coreBatch = result.CoreBatch;
        _memoryBatch = result.MemoryBatch;

        // With no sample timestamp the age prints as NaN rather than a misleading number. Example:
        // a sample taken 1.2 s before now gives "1.2s".
        var freshnessSeconds = _lastObservedSampleTimestampUtc is { } sampleTime
            ? (now - sampleTime).TotalSeconds
            : double.NaN;
        _statusReason =
            $"Charge de test Sentinel : active ({_workload}) - " +
            $"observee {_lastObservedLoadPercent:0.#}% " +
            "(cible 90-95%, " +
            $"echantillon age de {freshnessSeconds:0.#}s, " +
            $"batch Core={_coreBatch} Memory={_memoryBatch}).";
    }

    /// <summary>Dispatche le shader Core batch fois puis soumet les commandes (Flush).</summary>
    /// <param name="batch">Nombre de dispatches successifs; clampe a 1 minimum.</param>
    /// <remarks>Ne fait rien si le contexte, le shader, le constant buffer ou l'UAV est null.</remarks>
    private void DispatchCore(int batch)
    {
        var context = _context;
        var shader = _coreShader;
        var paramsBuffer = _coreParamsBuffer;
        var uav = _coreUav;
        // Each field is copied into a local first, so the null check and the use see the same
        // instance even if another thread clears the field.
        if (context is null || shader is null || paramsBuffer is null || uav is null)
        {
            return;
        }

        // The iteration count occupies the first slot; the three zeros pad the write to the
        // buffer's 16 bytes.
        var values = new int[] { CoreShaderIterations, 0, 0, 0 };
        UpdateConstantBuffer(context, paramsBuffer, values);
        context.CSSetShader(shader);
        context.CSSetConstantBuffer(0, paramsBuffer);
        context.CSSetUnorderedAccessView(0, uav);

        // A batch of zero or a negative batch still yields one dispatch, so the GPU is never left
        // idle while the generator is active.
        var dispatchBatch = Math.Max(1, batch);
        for (var index = 0; index < dispatchBatch; index++)
        {
            context.Dispatch(4, 1, 1);
        }

        // Flush submits the queued dispatches without waiting for completion, which keeps the GPU
        // fed while the CPU loop continues.
        context.Flush();
        // Unbinds the UAV after submission so the next workload can bind its own view to slot 0.
        context.CSSetUnorderedAccessView(0, null);
    }

    /// <summary>Dispatche le shader Memory batch fois puis soumet les commandes (Flush).</summary>
    /// <param name="batch">Nombre de dispatches successifs; clampe a 1 minimum.</param>
    /// <remarks>Ne fait rien si le contexte, le shader, le constant buffer ou l'UAV est null.</remarks>
    private void DispatchMemory(int batch)
    {
        var context = _context;
        var shader = _memoryShader;
        var paramsBuffer = _memoryParamsBuffer;
        var uav = _memoryUav;
        if (context is null || shader is null || paramsBuffer is null || uav is null)
        {
            return;
        }

        // Four ints fill the 16-byte constant buffer. The first is the element count matching the
        // data buffer.
        var values = new int[] { MemoryElementCount, 4099, 0, 0 };
        UpdateConstantBuffer(context, paramsBuffer, values);
        context.CSSetShader(shader);
        context.CSSetConstantBuffer(0, paramsBuffer);
        context.CSSetUnorderedAccessView(0, uav);

        var dispatchBatch = Math.Max(1, batch);
        for (var index = 0; index < dispatchBatch; index++)
        {
            context.Dispatch(4096, 1, 1);
        }

        context.Flush();
        context.CSSetUnorderedAccessView(0, null);
    }

    /// <summary>Ecrit les valeurs dans un constant buffer dynamique.</summary>
    /// <param name="context">D3D11 device context actif.</param>
    /// <param name="buffer">ID3D11Buffer cible (Dynamic + Write).</param>
    /// <param name="values">int[] source copie vers le DataPointer mappe.</param>
    /// <remarks>Map(WriteDiscard) + try/finally Unmap.</remarks>
    private static void UpdateConstantBuffer(Vortice.Direct3D11.ID3D11DeviceContext context, Vortice.Direct3D11.ID3D11Buffer buffer, int[] values)
    {
        // WriteDiscard requires a Dynamic buffer with CPU write access, and it hands back fresh
        // memory each frame. All four values must therefore be rewritten every time.
        var mapped = context.Map(buffer, 0, Vortice.Direct3D11.MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // Copies values.Length ints, so the array must never exceed the 16-byte buffer, which
            // means at most four ints.
            Marshal.Copy(values, 0, mapped.DataPointer, values.Length);
        }
        finally
        {
            // Unmap runs even if the copy throws, so the buffer is never left mapped for the next
            // dispatch.
            context.Unmap(buffer, 0);
        }
    }

    /// <summary>
    /// Safe to call repeatedly: each field is nulled after disposal. The device and context are not
    /// touched here.
    /// </summary>
    private void ReleaseGpuResources()
    {
        _coreShader?.Dispose();
        _coreShader = null;
        _memoryShader?.Dispose();
        _memoryShader = null;
        _coreUav?.Dispose();
        _coreUav = null;
        _memoryUav?.Dispose();
        _memoryUav = null;
        _coreResultBuffer?.Dispose();
        _coreResultBuffer = null;
        _memoryDataBuffer?.Dispose();
        _memoryDataBuffer = null;
        _coreParamsBuffer?.Dispose();
        _coreParamsBuffer = null;
        _memoryParamsBuffer?.Dispose();
        _memoryParamsBuffer = null;
    }
}
