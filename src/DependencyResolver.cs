/*
 * Adapts a Unity container to Web API's IDependencyResolver. Failed resolutions return null or an
 * empty list instead of throwing. Each BeginScope wraps a child container that its Dispose
 * releases.
 */
using System;
using System.Collections.Generic;
using Unity;
using System.Web.Http.Dependencies;

public class DependencyResolver : IDependencyResolver
{
	protected IUnityContainer container;

	public DependencyResolver(IUnityContainer container)
	{
		if (container == null) {
			throw new ArgumentNullException("container");
		}
		this.container = container;
	}

	public object GetService(Type serviceType)
	{
		try{
			if (!container.IsRegistered(serviceType))
			{
				// Unregistered interfaces and abstract types give null at once, while unregistered
				// concrete types still go to Unity to be built.
				if (serviceType.IsAbstract || serviceType.IsInterface)
				{
					return null;
				}
			}
			return container.Resolve(serviceType);
		}
		catch (ResolutionFailedException)
		{
			return null;
		}
	}

	public IEnumerable<object> GetServices(Type serviceType)
	{
		try
		{
			return container.ResolveAll(serviceType);
		}
		catch (ResolutionFailedException)
		{
			return new List<object>();
		}
	}

	public IDependencyScope BeginScope()
	{
		var child = container.CreateChildContainer();
		return new DependencyResolver(child);
	}
	public void Dispose()
	{
		container.Dispose();
	}
}
