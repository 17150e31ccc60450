/* Sustituto de user32.dll de Windows: solo las tres funciones de mensajes que llama el puente.
   No hay ventanas aquí, así que nunca hay un mensaje en espera. */

int PeekMessage(void *msg, void *hwnd, unsigned int filterMin, unsigned int filterMax, unsigned int removeMsg)
{
    return 0;
}

int TranslateMessage(void *msg)
{
    return 0;
}

void *DispatchMessage(void *msg)
{
    return 0;
}
