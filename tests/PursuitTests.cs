/*
 * Checks that monsters follow a player through an open rift and that noises carry through one.
 * Each test builds the scene with the base class's helpers and game commands, then finds monsters
 * by their enemy name among RoundManager's spawned list. RiftPursuit.IsChasing tells whether a
 * monster is still on its way through a rift.
 */
using System.Linq;
using PortalGauntlet;
using UnityEngine;
using Xunit;

// Jobs 10 and 11: monsters follow through a rift, and noises carry through one.
public class PursuitTests : Level
{
    /// <summary>
    /// Single throws when no monster, or more than one, has that name, so a test may look up only
    /// one monster of each name.
    /// </summary>
    static EnemyAI Monster(string name) => RoundManager.Instance.SpawnedEnemies.Single(e => e.enemyType.enemyName == name);

    [Fact]
    public void AHuntingMonsterFollowsThePlayerThroughAndHuntsOnTheFarSide()
    {
        Open();
        Do("enemy crawler 3 0 12 chase", "walk 4.6", "wait 4");
        EnemyAI crawler = Monster("crawler");
        Assert.True(crawler.isInsidePlayerShip);
        Assert.Same(Player, crawler.targetPlayer);
        Assert.True(crawler.movingTowardsTargetPlayer);
        // Once the crawler is across, it hunts on the far side, so RiftPursuit no longer counts it
        // as chasing.
        Assert.False(RiftPursuit.IsChasing(crawler));
    }

    [Fact]
    public void AnAwareMonsterNearTheEntranceFollowsButNotOneIdleOrAStillSpringMan()
    {
        Open();
        Do("enemy watcher 3 0 17 aware", "enemy idler 5 0 14", "crew 4 0 16", "enemy springman 4 0 12 chase", "walk 4.6", "wait 5");
        Assert.True(Monster("watcher").isInsidePlayerShip);
        Near(new Vector3(5f, 0f, 14f), Monster("idler").transform.position);
        // The spring man never left its spawn point, yet it is still counted as chasing.
        Near(new Vector3(4f, 0f, 12f), Monster("Spring").transform.position);
        Assert.True(RiftPursuit.IsChasing(Monster("Spring")));
    }

    [Fact]
    public void AMonsterStillShortOfTheDoorwayWhenItsChaseRunsOutGivesUp()
    {
        Open();
        Do("enemy snail 3 0 8 chase");
        EnemyAI snail = Monster("snail");
        // Slowed so that it cannot reach the doorway in time: it is still chasing after 10 s and
        // has given up 16 s later.
        snail.agent.speed = 0.3f;
        Do("walk 4.6", "wait 10");
        Assert.True(RiftPursuit.IsChasing(snail));
        Do("wait 16");
        Assert.False(RiftPursuit.IsChasing(snail));
        Assert.False(snail.isInsidePlayerShip);
    }

    [Fact]
    public void ABerserkJesterKeepsChasingOnlyWhileAPlayerIsOutsideWithItOrItChasesThroughARift()
    {
        Do("land", "enemy jester 10 0 10 chase", "wait 7");
        EnemyAI outside = Monster("Jester");
        // The outside jester is still berserk after 7 s, past the 5 s wind-down timer in its
        // Update.
        Assert.Equal(2, outside.currentBehaviourStateIndex);

        Equip();
        Do("goto 0 -50 70 0", "use", "enemy jester 0 -50 50 chase");
        // A second jester now exists, so Monster("Jester") would throw; the newest one is taken as
        // the last spawned.
        EnemyAI inside = RoundManager.Instance.SpawnedEnemies.Last();
        inside.agent.speed = 0.3f;
        Do("wait 1.2", "goto -2 0 0 -90", "walk 1.5", "crew 0 0 -3", "goto 0 0 -2 0", "wait 7");
        Assert.True(RiftPursuit.IsChasing(inside));
        Assert.Equal(2, inside.currentBehaviourStateIndex);

        Do("wait 1.2", "use", "wait 7");
        // After the second use and 7 s of waiting, this jester has wound down to state 0.
        Assert.Equal(0, inside.currentBehaviourStateIndex);
    }

    [Fact]
    public void ANoiseBeforeOneDoorwayLuresAMonsterAtTheOtherThrough()
    {
        Open();
        // The crawler hunted the player, who went into the ship by the door: it is not heading for noises.
        Do("enemy thumper 0 0 17", "enemy crawler 1 0 17 chase", "goto -2 0 0 -90", "noise -2 1 0 12", "wait 4");
        EnemyAI thumper = Monster("thumper");
        Assert.True(thumper.isInsidePlayerShip);
        // Only x and z are compared, so the destination's height does not affect the check.
        Near(new Vector3(-2f, 0f, 0f), new Vector3(thumper.destination.x, 0f, thumper.destination.z), 0.1f);
        Assert.True(Monster("crawler").isInsidePlayerShip);
    }

    [Fact]
    public void ANoiseBehindTheDoorwaysWallOrOutOfRangeDoesNotCross()
    {
        Open();
        Do("enemy thumper 0 0 17", "noise -4.5 1 0 12", "noise -2 1 0 2", "wait 4");
        // The thumper never moved from its spawn point: neither noise reached it through the rift.
        Near(new Vector3(0f, 0f, 17f), Monster("thumper").transform.position);
    }
}
