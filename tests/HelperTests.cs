/*
 * Unit tests of small helpers: callback lists run newest first, a veto list that stops at the
 * first false, a static pool of rented byte arrays, and join gating in the lite and Steam lobbies.
 */
using System;
using System.Collections.Generic;
using Steamworks.Data;
using Xunit;

namespace HawkNetworking.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ActionRunsNewestFirstAndCallbackMayRemoveItself()
        {
            var calls = new List<string>();
            var action = new HawkAction();
            Action once = null;
            // Removing itself during Invoke must not stop the rest of that pass.
            once = () => { calls.Add("once"); action.RemoveCallback(once); };
            action.AddCallback(() => calls.Add("first"));
            action.AddCallback(once);
            action.AddCallback(() => calls.Add("last"));
            action.Invoke();
            action.Invoke();
            // The first Invoke runs last, once, first; the second runs last, first because once is
            // gone.
            Assert.Equal(new[] { "last", "once", "first", "last", "first" }, calls);
        }

        [Fact]
        public void FuncBoolStopsAtFirstFalse()
        {
            var calls = new List<int>();
            var veto = new HawkFuncBool();
            // With no callbacks the result is true.
            Assert.True(veto.Invoke());
            Func<bool> no = () => { calls.Add(2); return false; };
            veto.AddCallback(() => { calls.Add(1); return true; });
            veto.AddCallback(no);
            veto.AddCallback(() => { calls.Add(3); return true; });
            Assert.False(veto.Invoke());
            // Newest first: 3 runs, then 2 returns false and 1 is never reached.
            Assert.Equal(new[] { 3, 2 }, calls);
            veto.RemoveCallback(no);
            Assert.True(veto.Invoke());
            Assert.Equal(new[] { 3, 2, 3, 1 }, calls);
        }

        [Fact]
        public void BufferRentReusesAndGrowsReturnedArrays()
        {
            // The pool is static, so the array returned here is what the next rent hands back.
            var first = HawkBufferRent.RentBuffer(16);
            Assert.Equal(16, first.Count);
            first.Array[0] = 7;
            HawkBufferRent.ReturnBuffer(first);
            var smaller = HawkBufferRent.RentBuffer(8);
            // A smaller request reuses the returned array and only the Count shrinks.
            Assert.Same(first.Array, smaller.Array);
            Assert.Equal(8, smaller.Count);
            HawkBufferRent.ReturnBuffer(smaller);
            var larger = HawkBufferRent.RentBuffer(64);
            Assert.Equal(64, larger.Count);
            // The 7 written into the first array is still at index 0 after growing to 64.
            Assert.Equal(7, larger.Array[0]);
        }

        [Fact]
        public void LiteLobbyReportsNoServiceAndJoinsOnlyThroughOverride()
        {
            var lobby = new HawkLiteLobby();
            Assert.Equal(("0", "0", "Unknown", "Unknown"), (lobby.GetPlayerCount(), lobby.GetMaxPlayerCount(), lobby.GetLobbyName(), lobby.GetLobbyVersion()));
            // Without an override this join has no visible effect.
            lobby.Join();
            int calls = 0;
            object[] args = new object[0];
            lobby.SetOverrideJoinCallback(a => { calls++; args = a; });
            lobby.Join();
            Assert.Equal(1, calls);
            // The override is called with a null argument array.
            Assert.Null(args);
            lobby.SetShouldJoinFunc(() => false);
            // A should-join function returning false blocks even the override.
            lobby.Join();
            Assert.Equal(1, calls);
        }

        [Fact]
        public void SteamLobbyJoinIsGatedAndOverridden()
        {
            var lobby = new HawkSteamLobby(default(Lobby));
            var received = new List<object[]>();
            lobby.SetOverrideJoinCallback(received.Add);
            lobby.SetShouldJoinFunc(() => false);
            lobby.Join();
            Assert.Empty(received);
            lobby.SetShouldJoinFunc(() => true);
            lobby.Join();
            // The override receives a one-element array holding the lobby itself.
            Assert.Equal(default(Lobby), Assert.Single(Assert.Single(received)));
            // Joining must not create a network manager instance.
            Assert.False(HawkNetworkManager.InstanceExists);
        }
    }
}
