using CybeLor.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace CybeLor.AppSuite;

/// <summary>
/// Base of object which belongs to the application.
/// </summary>
/// <typeparam name="TApp">Type of application.</typeparam>
public abstract class BaseApplicationObject<TApp> where TApp : class, IAppSuiteApplication
{
	/// <summary>
	/// Initialize new <see cref="BaseApplicationObject{TApp}"/> instance.
	/// </summary>
	/// <param name="app">Application.</param>
	protected BaseApplicationObject(TApp app)
	{
		this.Application = app;
		this.Logger = app.LoggerFactory.CreateLogger(this.GetType().Name);
	}


	/// <summary>
	/// Get application.
	/// </summary>
	public TApp Application { get; }


	/// <summary>
	/// Check whether current thread is the thread of application or not.
	/// </summary>
	/// <returns>True if current thread is the thread of application.</returns>
	public bool CheckAccess() =>
		this.Application.CheckAccess();


	/// <summary>
	/// Get logger.
	/// </summary>
	protected ILogger Logger { get; }


	/// <summary>
	/// Get settings of application.
	/// </summary>
	protected Settings Settings => this.Application.Settings;


	/// <summary>
	/// Get synchronization context of application.
	/// </summary>
	public SynchronizationContext SynchronizationContext => this.Application.SynchronizationContext;


	/// <summary>
	/// Throw <see cref="InvalidOperationException"/> if current thread is not the thread of application.
	/// </summary>
	public void VerifyAccess()
	{
		if (!this.CheckAccess())
			throw new InvalidOperationException("Access from thread other than the thread of application.");
	}
}
