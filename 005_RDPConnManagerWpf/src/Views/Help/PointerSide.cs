namespace RDPConnManager.Wpf.Views.Help;

/// <summary>Сторона элемента, с которой к нему ведёт хвост-указатель.</summary>
internal enum PointerSide { Left, Top, Right, Bottom }

/// <summary>Эмоция/категория пузыря-подсказки. None — обычная текстовая подсказка.</summary>
internal enum EmoteKind { None, Exclaim, Question, Heart, Note, Star, Bark, Sweat }

/// <summary>Трюк в полёте. None — плавный перелёт к цели; Roll — боковой переворот; Salto — сальто назад.</summary>
internal enum FlightTrick { None, Roll, Salto }

/// <summary>Сценка пса: кружение за хвостом, косточка, пар.</summary>
internal enum DogGag { None, ChaseTail, Bone, Steam }

/// <summary>Настроение пса-помощника. Auto — выбирается автоматически.</summary>
public enum DogMood { Auto, Wave, Point, Curious, Surprised, Happy, Proud }
