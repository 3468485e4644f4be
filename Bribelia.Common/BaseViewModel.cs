using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Bribelia.Common
{
	// Base class of view models.
	public class BaseViewModel : INotifyPropertyChanged, IDisposable
	{
		private bool initialized;
		private bool disposed;

		public event PropertyChangedEventHandler PropertyChanged;

		public bool Initialized
		{
			get { return initialized; }
		}

		public virtual void Initialize()
		{
			initialized = true;
		}

		protected void OnPropertyChanges([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public void Dispose()
		{
			if (!disposed)
			{
				disposed = true;
				DisposeManagedObjects();
			}
		}

		protected virtual void DisposeManagedObjects()
		{
		}
	}
}
