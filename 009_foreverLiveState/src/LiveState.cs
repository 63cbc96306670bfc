namespace forever.LiveState;
