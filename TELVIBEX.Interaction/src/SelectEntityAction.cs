using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction
{
	/// <summary>
	/// Action which asks the user to click an entity of type T. A filter and an exclusion list
	/// narrow what may be picked; the workspace selection is left alone while the action runs.
	/// Finished reports the pick; Reset asks again.
	/// </summary>
	public class SelectEntityAction<T> : ToolAction where T : InteractiveEntity
	{
		public delegate void EventHandler(SelectEntityAction<T> sender, SelectEntityAction<T>.EventArgs args);

		public class EventArgs
		{
			public T SelectedEntity { get; init; }

			public MouseEventData MouseEventData { get; init; }
		}

		public event EventHandler Finished;

		readonly WorkspaceControl _Owner;
		readonly HashSet<T> _Excluded = new();
		Func<T, bool> _Filter;

		public SelectEntityAction(WorkspaceControl owner)
		{
			_Owner = owner;
		}

		/// <summary>
		/// Only entities the filter accepts can be picked.
		/// </summary>
		public void SetFilter(Func<T, bool> filter)
		{
			_Filter = filter;
		}

		/// <summary>
		/// The entity can never be picked.
		/// </summary>
		public void Exclude(T entity)
		{
			if (entity != null)
				_Excluded.Add(entity);
		}

		protected override bool OnStart()
		{
			OpenSelectionContext(SelectionContext.Options.None);
			return true;
		}

		protected override void Cleanup()
		{
			Finished = null;
			base.Cleanup();
		}

		internal bool IsPickable(InteractiveEntity entity)
		{
			return entity is T candidate && !_Excluded.Contains(candidate) && (_Filter?.Invoke(candidate) ?? true);
		}

		public override bool OnMouseUp(MouseEventData data)
		{
			if (IsFinished)
				return false;
			var entity = data.DetectedEntity;
			if (!IsPickable(entity))
				return true;
			IsFinished = true;
			Finished?.Invoke(this, new EventArgs { SelectedEntity = (T)entity, MouseEventData = data });
			return true;
		}

		public override bool OnEntitySelectionChanging(IEnumerable<InteractiveEntity> entitiesToSelect, IEnumerable<InteractiveEntity> entitiesToUnSelect)
		{
			// Clicks pick for the action; they do not change the workspace selection.
			return false;
		}
	}
}
