/*
 * Checks the AuthTicket state helpers and the round trip of request and response messages through
 * ToBytes and ProtoInput.FromBytes, without a hub or server. MsFromNow gives expiry times in
 * milliseconds since RakshaConstants.Epoch, the unit ExpiryTime is set in.
 */
using System;
using com.torvinex.rpc;
using raksha;
using Xunit;

public class WireTests
{
	/// <summary>
	/// For example MsFromNow(30) is the millisecond count from Epoch to 30 seconds from now.
	/// </summary>
	private static long MsFromNow(double seconds) {
		return (long)(DateTime.UtcNow.AddSeconds(seconds) - RakshaConstants.Epoch).TotalMilliseconds;
	}

	[Fact]
	public void AuthTicketTellsItsState() {
		var ticket = new AuthTicket { Ticket = "t", Clide = "c", Cinta = "i", ExpiryTime = MsFromNow(30) };
		Assert.True(ticket.Authorised);
		Assert.False(ticket.IsExpired());
		// Thirty seconds left counts as near expiry under the default margin but not under a 10
		// second margin.
		Assert.True(ticket.IsNearExpiry());
		Assert.False(ticket.IsNearExpiry(TimeSpan.FromSeconds(10)));
		Assert.Equal("status: Authorised: True, Clide: c, Cinta: i", ticket.ToString());

		// With no Ticket set and a time already past, the ticket is neither authorised nor
		// unexpired.
		var expired = new AuthTicket { ExpiryTime = MsFromNow(-1) };
		Assert.False(expired.Authorised);
		Assert.True(expired.IsExpired());
	}

	[Fact]
	public void BatchesAreWrittenAndReadBack() {
		var request = new Request { id = 3, header = new byte[] { 1 }, rpcType = 7, body = new byte[] { 2, 3 } };
		// The second request is written with no fields set, to check the defaults read back below.
		var batch = ProtoInput.FromBytes<BatchRequest>(new BatchRequest { id = 4, timestamp = 5, requests = new[] { request, new Request() } }.ToBytes());
		Assert.Equal(4, batch.id);
		Assert.Equal(5, batch.timestamp);
		Assert.Equal(new byte[] { 2, 3 }, batch.requests[0].body);
		Assert.Equal(7, batch.requests[0].rpcType);
		Assert.Equal(2, batch.requests.Length);
		// Defaults kept for what was not written.
		Assert.Equal("", batch.clientVersion);
		Assert.Equal("", batch.authenticationTicket);
		Assert.Null(batch.batchHeader);
		Assert.Null(batch.requests[1].header);

		var error = new RpcError { code = 9, message = "down" };
		var response = new Response { id = 3, error = error, body = new byte[] { 6 } };
		var reply = ProtoInput.FromBytes<BatchResponse>(new BatchResponse { id = 4, serverTime = 8, error = error, responses = new[] { response } }.ToBytes());
		Assert.Equal(8, reply.serverTime);
		Assert.Equal("down", reply.error.message);
		Assert.Equal(9, reply.responses[0].error.code);
		Assert.Equal(new byte[] { 6 }, reply.responses[0].body);
	}

	[Fact]
	public void UnknownKeysAreSkipped() {
		// A Response read as a Request: key 4 (the error) lands in body, key 5 is unknown.
		var error = new RpcError { code = 1 };
		var response = new Response { id = 2, rpcType = 3, error = error, body = new byte[] { 4 } };
		var request = ProtoInput.FromBytes<Request>(response.ToBytes());
		Assert.Equal(2, request.id);
		Assert.Equal(3, request.rpcType);
		// The body holds exactly the error's own bytes, so the nested message is carried whole,
		// and the Response's body under the unknown key does not overwrite it.
		Assert.Equal(error.ToBytes(), request.body);
	}
}
