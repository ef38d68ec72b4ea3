using raksha;

namespace com.torvinex.rpc
{
	public class AuthTicket
	{
		public string Ticket;
		public string Clide;
		public string Cinta;
		public long ExpiryTime;

		/// <summary>
		/// Gets a value indicating whether this <see cref="com.torvinex.rpc.AuthTicket"/> is authorised.
		/// </summary>
		/// <value><c>true</c> if authorised; otherwise, <c>false</c>.</value>
		public bool Authorised{get{ return !string.IsNullOrEmpty(Ticket); }}

		/// <summary>
		/// Is the ticket gone past its expiry time
		/// </summary>
		/// <returns><c>true</c>, if expired was ised, <c>false</c> otherwise.</returns>
		public bool IsExpired ()
		{
			// ExpiryTime is in milliseconds since RakshaConstants.Epoch and is compared in UTC.
			var now = System.DateTime.UtcNow;
			var epoch = RakshaConstants.Epoch;
			return now >= epoch.AddTicks (ExpiryTime * System.TimeSpan.TicksPerMillisecond);
		}

		/// <summary>
		/// Convenience method to trigger a ticket refresshment
		/// </summary>
		/// <returns><c>true</c>, if near expiry was ised, <c>false</c> otherwise.</returns>
		public bool IsNearExpiry ()
		{
			// Defaults to a one-minute margin, so a ticket counts as near expiry 60 seconds before
			// it runs out.
			return IsNearExpiry (System.TimeSpan.FromMinutes (1));
		}

		/// <summary>
		/// Is the ticket by margin offset from the expiry time
		/// </summary>
		/// <returns><c>true</c>, if near expiry was ised, <c>false</c> otherwise.</returns>
		/// <param name="margin">Margin.</param>
		public bool IsNearExpiry (System.TimeSpan margin)
		{
			var now = System.DateTime.UtcNow;
			var epoch = RakshaConstants.Epoch;

			// Subtracting the margin moves the threshold earlier; a zero margin matches IsExpired.
			return now >= epoch.AddTicks (ExpiryTime * System.TimeSpan.TicksPerMillisecond).Subtract (margin);
		}

		public override string ToString ()
		{
			return string.Format ("status: Authorised: {0}, Clide: {1}, Cinta: {2}", Authorised ? "True" : "False", Clide, Cinta);
		}
	}
}
