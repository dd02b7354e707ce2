/*
 * Hosts one driver assembly and routes contract requests to it. Load and Unload requests create or
 * drop the driver instance. Every other known request type is turned into an operation context by
 * a factory keyed on the request's exact type. That context is registered by operation id while
 * the driver runs it, and its response is returned. Abort, pause, resume and delegated-progress
 * calls look operations up in that registry, so they only reach operations currently inside
 * ExecuteOperation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DriverWrapperContracts;
using Nordeno.CodeMaintenance;
using Nordeno.Linq;
using Print3d;
using Print3d.Drivers;

namespace DriverClrWrapper
{
	public sealed class DriverWrapper : IDriverWrapper
	{
		private readonly IDriverWrapperContext _driverWrapperContext;
		/// <summary>
		/// Null until a LoadRequest arrives and again after Unload; factory-built operations and
		/// Processors dereference it.
		/// </summary>
		private IDriver _driver;
		private readonly IReadOnlyDictionary<Type, Func<OperationRequest, IOperation>> _operationFactories;
		/// <summary>
		/// Running operations by id; an entry exists only while the driver is executing that
		/// operation.
		/// </summary>
		private readonly ConcurrentDictionary<int, IOperation> _operations = EnumerableEx.CreateConcurrentDictionary<int, IOperation>();

		public DriverWrapper(IDriverWrapperContext driverWrapperContext)
		{
			_driverWrapperContext = driverWrapperContext;
			_operationFactories = CreateOperationFactories();
		}

		OperationResponse IDriverWrapper.ExecuteOperation(OperationRequest request)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));

			// Lookup uses the exact runtime type, so a subclass of a listed request type falls
			// through to the Load and Unload checks.
			if (_operationFactories.TryGetValue(request.GetType(), out var creator))
			{
				var operation = creator(request);
				// Disposes the context afterwards when it implements IDisposable; a null using
				// target is skipped.
				using (operation as IDisposable)
				{
					// A duplicate id throws before the try, so the running operation's entry is
					// left in place.
					if (!_operations.TryAdd(request.OperationId, operation))
						throw new LogicErrorException($"The operation with the same identifier {request.OperationId} is already executing.");

					try
					{
						try
						{
							// Driver exceptions of these two kinds are rethrown as their contract
							// counterparts, with the original kept as the inner exception.
							_driver.ExecuteOperation((IOperationContext)operation);
						}
						catch (Print3d.Drivers.AlreadyProcessedException e)
						{
							throw new DriverWrapperContracts.AlreadyProcessedException(e.Message, e);
						}
						catch (Print3d.Drivers.NotSupportedOperationException e)
						{
							throw new DriverWrapperContracts.NotSupportedOperationException(e.Message, e);
						}

						return operation.Response;
					}
					finally
					{
						// Removed before the using disposes the context, so abort calls never
						// reach a disposed token source.
						_operations.TryRemove(request.OperationId, out _);
					}
				}
			}

			if (request is LoadRequest loadRequest)
			{
				Load(loadRequest.DriverPath);
				return OperationResponse.Completed;
			}

			if (request is UnloadRequest)
			{
				Unload();
				return OperationResponse.Completed;
			}

			throw new LogicErrorException("Unsupported " + request);
		}

		void IDriverWrapper.AbortOperationAsync(int operationId)
		{
			// Unknown or finished ids are ignored silently.
			if (_operations.TryGetValue(operationId, out var operation))
			{
				operation.CancelAsync();
			}
		}

		void IDriverWrapper.PauseOperationAsync(int operationId)
		{
			// The cast throws InvalidCastException when the running operation is not an
			// IPausableOperation.
			if (_operations.TryGetValue(operationId, out var operation))
			{
				((IPausableOperation)operation).PauseAsync();
			}
		}

		void IDriverWrapper.ResumeOperationAsync(int operationId)
		{
			if (_operations.TryGetValue(operationId, out var operation))
			{
				((IPausableOperation)operation).ResumeAsync();
			}
		}

		void IDriverWrapper.NotifyDelegatedOperationProgressChanged(int operationId, string report)
		{
			if (_operations.TryGetValue(operationId, out var operation))
			{
				((IDelegatedOperationObserver)operation).NotifyProgressChanged(report);
			}
		}

		ProcessorInformation[] IDriverWrapper.Processors => _driver.Processors.ToArray();

		private IReadOnlyDictionary<Type, Func<OperationRequest, IOperation>> CreateOperationFactories()
		{
			return new Dictionary<Type, Func<OperationRequest, IOperation>>
				{
					{ typeof(AttachToDeviceRequest), request => new AttachToDeviceContext(request) },
					{ typeof(ControlResourceRequest), request => new ControlResourceContext((IExtensionWrapperContext)_driverWrapperContext, (ControlResourceRequest)request) },
					{ typeof(CustomEventRequest), request => new CustomEventContext((CustomEventRequest)request) },
					{ typeof(DetachFromDeviceRequest), request => new DetachFromDeviceContext(request) },
					{ typeof(DeviceAddedRequest), request => new DeviceAddedContext(request) },
					{ typeof(DeviceRemovalRequest), request => new DeviceRemovalContext(request) },
					{ typeof(GetExtensionManifestRequest), request => new GetExtensionManifestContext((IExtensionWrapperContext)_driverWrapperContext, (GetExtensionManifestRequest)request) },
					{ typeof(GetPrintAttachmentsRequest), request => new GetPrintAttachmentsContext((GetPrintAttachmentsRequest)request) },
					{ typeof(GetPrintInformationRequest), request => new GetPrintInformationContext((GetPrintInformationRequest)request) },
					{ typeof(PrintRequest), request => new PrintContext(_driverWrapperContext, (PrintRequest)request) },
					{ typeof(ProcessRequest), request =>
					{
						// A scheduled upload selects ProcessUploadContext instead of
						// ProcessContext.
						if (!((ProcessRequest)request).UploadScheduled)
							return new ProcessContext(_driverWrapperContext, (ProcessRequest)request);
						return new ProcessUploadContext(_driverWrapperContext, (ProcessRequest)request);
					} },
					{ typeof(ProcessRequestRequest), request => new ProcessRequestContext((IExtensionWrapperContext)_driverWrapperContext, (ProcessRequestRequest)request) },
					{ typeof(UploadRequest), request => new UploadContext((UploadRequest)request) }
				};
		}

		private void Load(string path)
		{
			AssemblyResolver.ResolveDependenciesOf(path);
			// Single throws unless exactly one non-abstract type in the assembly implements
			// IDriver, and that type needs a constructor accepting a DriverContext.
			var driverType = Assembly.LoadFrom(path)
				.GetTypes()
				.Where(t => !t.IsAbstract && t.GetInterfaces().Contains(typeof(IDriver)))
				.Single();
			_driver = (IDriver)Activator.CreateInstance(driverType, new DriverContext(_driverWrapperContext));
		}

		private void Unload()
		{
			if (_driver != null)
			{
				(_driver as IDisposable)?.Dispose();
				_driver = null;
			}
		}
	}
}
