namespace SqlManager;

/// <summary>Plan wykonania przy uruchomieniu: bez planu, szacowany (bez wykonania) albo rzeczywisty.</summary>
public enum PlanMode { None, Estimated, Actual }
