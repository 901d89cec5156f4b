namespace LorreZo.Service
{
    /// <summary>
    /// Key codes that the formula editor's handlers compare with: virtual key codes for KEY_DOWN,
    /// the typed characters for KEY_CHAR.
    /// </summary>
    public static class Keys
    {
        public const uint BACKSPACE = 0x08;
        public const uint LEFT = 0x25;
        public const uint RIGHT = 0x27;
        public const uint DEL = 0x2E;
        public const uint PLUS = '+';
        public const uint MINUS = '-';
        public const uint MUL = '*';
        public const uint DIV = '/';
        public const uint MOD = '%';
        public const uint LPAREN = '(';
        public const uint RPAREN = ')';
        public const uint GT = '>';
        public const uint LT = '<';
        public const uint EQ = '=';
        public const uint COMMA = ',';
        public const uint OR = '|';
        public const uint AND = '&';
        public const uint a = 'a';
        public const uint i = 'i';
    }
}
