namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>Позиция пузыря в серии одного отправителя.</summary>
public enum BubblePosition { Single, First, Middle, Last }

/// <summary>Состояние отправки исходящего сообщения.</summary>
public enum SendState { Sent, Sending, Failed }
