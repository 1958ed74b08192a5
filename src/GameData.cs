/*
 * Plain data holder for the coin count and the day number, which starts at 1.
 */
using UnityEngine;

public class GameData
{
    public int coins   ; // 游戏内金币数量
    public int currentDay = 1; // 游戏进度
}
