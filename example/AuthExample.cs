// The auth part's example: trades Steam auth tickets with the player whose Steam ID is given, through
// NetworkTransport and P2PAuthPlayer, and ends the game a few seconds after the other's ticket came.
using System;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Threading;
using Steamworks;
using UnityEngine;

static class AuthExample {
	public static int Run(CSteamID other) {
		SteamAPI.Init();
		Callback<ValidateAuthTicketResponse_t> answer = Callback<ValidateAuthTicketResponse_t>.Create(delegate(ValidateAuthTicketResponse_t p) {
			Debug.Log("Steam's answer for " + p.m_SteamID + ": " + p.m_eAuthSessionResponse);
		});
		P2PAuthPlayer player = new P2PAuthPlayer(new NetworkTransport());
		player.InitPlayer(other);
		player.StartAuthPlayer();
		Debug.Log("Sent our ticket to " + other + "; waiting for theirs (at most 60 s)");
		Stopwatch clock = Stopwatch.StartNew();
		double last = 0;
		double end = 60;
		while (clock.Elapsed.TotalSeconds < end) {
			double now = clock.Elapsed.TotalSeconds;
			StandInHost.Step((float)(now - last));
			last = now;
			SteamAPI.RunCallbacks();
			uint size;
			while (SteamNetworking.IsP2PPacketAvailable(out size, 0)) {
				byte[] packet = new byte[size];
				CSteamID sender;
				SteamNetworking.ReadP2PPacket(packet, size, out size, out sender, 0);
				bool handled = player.HandleMessage((EMessage)packet[0], packet);
				Debug.Log("Message from " + sender + (handled ? " handled" : " refused"));
				if (handled) {
					end = Math.Min(end, now + 3);
				}
			}
			Thread.Sleep(15);
		}
		player.EndGame();
		SteamAPI.Shutdown();
		GC.KeepAlive(answer);
		return 0;
	}
}
