namespace CyvaRex.Client.CaptureTest;

/// <summary>Área que o gerador de movimento ocupa (<c>--gerador=janela|tela</c>).</summary>
public enum MotionArea
{
    SmallWindow,
    FullScreen,
}
