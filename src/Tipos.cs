namespace PrintDude
{
    /// <summary>As ferramentas da barra da captura.</summary>
    internal enum Ferramenta
    {
        Nenhuma,
        Mover,
        Caneta,
        MarcaTexto,
        Linha,
        Seta,
        Retangulo,
        RetanguloCheio,
        Borrar,
        Embaralhar,
        Recortar,
        Texto,
    }

    /// <summary>Como a captura terminou.</summary>
    internal enum Acao
    {
        Nada,
        // Cancelling leaves nothing to do, as a capture closed any other way.
        Cancelar = Nada,
        Copiar,
        Salvar,
        Enviar,
        Fixar,
    }

    /// <summary>As alças da área escolhida (pontos cardeais: N, S, L, O).</summary>
    internal enum Alca
    {
        Nenhuma,
        NO,
        N,
        NE,
        L,
        SE,
        S,
        SO,
        O,
    }

    /// <summary>O que o mouse está arrastando.</summary>
    internal enum Arraste
    {
        Nada,
        Selecionando,
        Movendo,
        Redimensionando,
        Desenhando,
        MovendoTexto,
        MovendoRecorte,
        EsticandoRecorte,
        GirandoRecorte,
    }

    internal enum EstiloBorrar
    {
        Blocos,
        Runas,
    }

    /// <summary>Os ícones que Icones.Desenhar sabe desenhar.</summary>
    internal enum Icone
    {
        Mover,
        Caneta,
        MarcaTexto,
        Linha,
        Seta,
        Retangulo,
        RetanguloCheio,
        Recortar,
        Borrar,
        Embaralhar,
        Desembaralhar,
        Texto,
        Cor,
        Desfazer,
        Enviar,
        Copiar,
        Salvar,
        Fixar,
        Fechar,
    }
}
