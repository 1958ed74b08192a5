/// <summary>
/// Two crack sizes, with implicit values 0 for SmallCrack and 1 for BigCrack.
/// </summary>
public enum CrackSize { SmallCrack, BigCrack }
