# Linear easing: moves from start to "to" in equal steps over duration ticks.
def func(start, to, duration, elapsed):
    return start + (to - start) * elapsed / duration
