/*
 * Keeps a list of per-backend CPU time records for update and render. Callers add or remove
 * backends, call Collect to copy the latest times from each backend's native model, then read
 * records by index or enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace live2d.Euclid.SDKUnity.Profiler
{
	[AddComponentMenu("")]
	public class ModelProfiler : MonoBehaviour, IEnumerable<ModelProfiler.ModelStat>
	{
		public struct ModelStat
		{
			public EuclidModelBackend backend;
			public TimeSpan update;
			public TimeSpan render;

			internal ModelStat(EuclidModelBackend backend)
			{
				this.backend = backend;
				this.update = TimeSpan.Zero;
				this.render = TimeSpan.Zero;
			}

			internal void Reset(EuclidModelBackend backend)
			{
				this.backend = backend;
				this.update = TimeSpan.Zero;
				this.render = TimeSpan.Zero;
			}

			internal void Collect()
			{
				// A closed or uninitialized backend has no native model, so this throws
				// NullReferenceException.
				this.update = backend.eModelNative.cpuTimeOnUpdate;
				this.render = backend.eModelNative.cpuTimeOnRender;
			}
		}

		List<ModelStat> watchList = new List<ModelStat>();
		#region IEnumerable<ModelStat> Members

		public IEnumerator<ModelStat> GetEnumerator()
		{
			return watchList.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return watchList.GetEnumerator();
		}

		#endregion

		public ModelStat this[int i]
		{
			get { return watchList[i]; }
		}

		public int Count
		{
			get { return watchList.Count; }
		}

		public virtual void Start()
		{
			// The list is made with the component, so backends added before Start stay watched.
		}

		public void Add(EuclidModelBackend backend)
		{
			if (backend == null)
			{
				return;
			}
			// Duplicates aren't checked, so adding one backend twice gives two records.
			watchList.Add(new ModelStat(backend));
		}

		public void Remove(EuclidModelBackend backend)
		{
			// Removes every record for that backend, duplicates included.
			watchList.RemoveAll(s => s.backend == backend);
		}

		public void Collect()
		{
			for (int i = 0; i < Count; i++)
			{
				// List indexing returns a copy of the struct, so it is collected and written back;
				// without the write-back the times would be lost.
				var stat = watchList[i];
				stat.Collect();
				watchList[i] = stat;
			}
		}
	}
}
