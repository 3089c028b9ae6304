/*
 * Generic event arguments carrying one payload, set only at construction.
 */
namespace BelraVex.ObmeRix.CommonTypes
{
	public class EventArgs<T> : System.EventArgs
	{
		public T EventData { get; private set; }

		public EventArgs(T EventData)
		{
			this.EventData = EventData;
		}
	}
}
