/*
 * Round-trips signed tickets of three kinds through their codecs: claims are serialized to JSON,
 * signed with a shared secret, verified back to JSON and then checked against a lobby, versions
 * and a given time. The tests show that a signature binds a ticket to both its secret and its
 * kind, and that ClaimsMatch refuses expired, mismatched, resuming or too far-dated claims.
 */
using System;
using System.Text;
using System.Text.Json;
using Actor.Contracts;
using Xunit;

public class TicketTests
{
    static readonly byte[] Secret = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
    static readonly byte[] OtherSecret = Encoding.ASCII.GetBytes("fedcba9876543210fedcba9876543210");
    /// <summary>
    /// IncludeFields makes System.Text.Json read and write public fields as well as properties;
    /// both Serialize and Deserialize use it so the claims come back whole.
    /// </summary>
    static readonly JsonSerializerOptions Fields = new JsonSerializerOptions { IncludeFields = true };
    /// <summary>
    /// A fixed time handed to every ClaimsMatch, so the expiry checks give the same answer on every
    /// run.
    /// </summary>
    const long Now = 1_800_000_000;

    /// <summary>
    /// Fresh nonce and actor id on each call; expiresAt is 60 after Now, the edge the expiry
    /// assertions probe.
    /// </summary>
    static JoinTicketClaims Claims() => new JoinTicketClaims
    {
        lobbyId = "lobby", playerName = "Ivan", gameVersion = "1.0", protocolVersion = "4", expiresAt = Now + 60,
        nonce = Guid.NewGuid().ToString("N"), actorId = Guid.NewGuid().ToString("N"), connectionGeneration = 1
    };

    [Fact]
    public void ASignedJoinTicketVerifiesAndItsClaimsMatch()
    {
        var ticket = JoinTicketCodec.Sign(JsonSerializer.Serialize(Claims(), Fields), Secret);
        Assert.True(JoinTicketCodec.TryVerify(ticket, Secret, out var json));
        var claims = JsonSerializer.Deserialize<JoinTicketClaims>(json, Fields);
        Assert.True(JoinTicketCodec.ClaimsMatch(claims, "lobby", "1.0", "4", Now));
    }

    [Fact]
    public void TamperedWronglyKeyedOrExpiredJoinTicketsAreRefused()
    {
        var claims = Claims();
        var ticket = JoinTicketCodec.Sign(JsonSerializer.Serialize(claims, Fields), Secret);
        // Swaps the first character between A and B, so the text always differs from the signed
        // ticket by exactly one character.
        var tampered = (ticket[0] == 'A' ? "B" : "A") + ticket.Substring(1);
        Assert.False(JoinTicketCodec.TryVerify(tampered, Secret, out _));
        Assert.False(JoinTicketCodec.TryVerify(ticket, OtherSecret, out _));
        // With the time equal to expiresAt the claims are refused: a ticket is good only strictly
        // before its expiry.
        Assert.False(JoinTicketCodec.ClaimsMatch(claims, "lobby", "1.0", "4", Now + 60));
        Assert.False(JoinTicketCodec.ClaimsMatch(claims, "other", "1.0", "4", Now));
        // A join ticket asking to resume fails the join check even with every other claim right.
        claims.resume = true;
        Assert.False(JoinTicketCodec.ClaimsMatch(claims, "lobby", "1.0", "4", Now));
    }

    [Fact]
    public void TicketsOfOneKindDoNotPassAsAnother()
    {
        const string json = "{\"lobbyId\":\"x\"}";
        var join = JoinTicketCodec.Sign(json, Secret);
        var observer = ObserverTicketCodec.Sign(json, Secret);
        var resume = ResumeCredentialCodec.Sign(json, Secret);
        Assert.True(ObserverTicketCodec.TryVerify(observer, Secret, out _));
        Assert.True(ResumeCredentialCodec.TryVerify(resume, Secret, out _));
        // JSON signed as one kind fails another kind's check, bare or with a wire prefix added or
        // stripped, so swapping prefixes cannot turn one ticket into another.
        Assert.False(ObserverTicketCodec.TryVerify(join, Secret, out _));
        Assert.False(ObserverTicketCodec.TryVerify(ObserverTicketCodec.WirePrefix + join, Secret, out _));
        Assert.False(ResumeCredentialCodec.TryVerify("ar1." + join, Secret, out _));
        Assert.False(ResumeCredentialCodec.TryVerify("ar1." + observer.Substring(ObserverTicketCodec.WirePrefix.Length), Secret, out _));
        Assert.False(JoinTicketCodec.TryVerify(observer.Substring(ObserverTicketCodec.WirePrefix.Length), Secret, out _));
    }

    [Fact]
    public void ObserverAndResumeClaimsAreBounded()
    {
        var id = Guid.NewGuid().ToString("N");
        var observer = new ObserverTicketClaims { audience = ObserverTicketCodec.Audience, lobbyId = id, broadcastSessionId = id,
            observerId = id, gameVersion = "1", protocolVersion = "4", expiresAt = Now + 60, nonce = id, connectionGeneration = 1 };
        Assert.True(ObserverTicketCodec.ClaimsMatch(observer, id, "1", "4", Now));
        // Expiry 61 after the given time is refused where 60 passed: an observer ticket may run at
        // most 60 ahead.
        observer.expiresAt = Now + 61;
        Assert.False(ObserverTicketCodec.ClaimsMatch(observer, id, "1", "4", Now));
        var resume = new ResumeCredentialClaims { matchId = id, actorId = id, credentialId = id, playerName = "Ivan",
            gameVersion = "1", protocolVersion = "4", generation = 1, expiresAt = Now + 180 };
        Assert.True(ResumeCredentialCodec.ClaimsMatch(resume, id, "1", "4", Now));
        // A generation of 0 is refused; the same claims pass at 1.
        resume.generation = 0;
        Assert.False(ResumeCredentialCodec.ClaimsMatch(resume, id, "1", "4", Now));
    }
}
